// ObsariaRuntime: shared types of the native engine. Every export is extern "C", cdecl, accepts NULL
// handles and lets no exception cross it (see OBS_GUARD).
#pragma once

#include <algorithm>
#include <array>
#include <cmath>
#include <cstdint>
#include <limits>
#include <memory>
#include <vector>

#define OBS_EXPORT extern "C" __attribute__((visibility("default")))
// Runs the body and turns any exception into the given failure value.
#define OBS_GUARD(fail, ...) do { try { __VA_ARGS__ } catch (...) { return fail; } } while (0)

namespace obs {

struct V3 { float x, y, z; };
inline V3 operator+(V3 a, V3 b) { return {a.x + b.x, a.y + b.y, a.z + b.z}; }
inline V3 operator-(V3 a, V3 b) { return {a.x - b.x, a.y - b.y, a.z - b.z}; }
inline V3 operator*(V3 a, float s) { return {a.x * s, a.y * s, a.z * s}; }
inline float dot(V3 a, V3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
inline V3 cross(V3 a, V3 b) { return {a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x}; }
inline float length(V3 a) { return std::sqrt(dot(a, a)); }
inline V3 vmin(V3 a, V3 b) { return {std::min(a.x, b.x), std::min(a.y, b.y), std::min(a.z, b.z)}; }
inline V3 vmax(V3 a, V3 b) { return {std::max(a.x, b.x), std::max(a.y, b.y), std::max(a.z, b.z)}; }
// Exact SDF of the axis-aligned box [mn, mx].
inline float sdBox(V3 p, V3 mn, V3 mx) {
    V3 c = (mn + mx) * 0.5f, h = (mx - mn) * 0.5f;
    V3 q{std::fabs(p.x - c.x) - h.x, std::fabs(p.y - c.y) - h.y, std::fabs(p.z - c.z) - h.z};
    return length(vmax(q, {0, 0, 0})) + std::min(std::max(q.x, std::max(q.y, q.z)), 0.0f);
}

// Row-major 4x4, column vectors: p' = M * [x y z 1]^T, translation in m[0..2][3].
struct Mat4 {
    float m[4][4];
    V3 apply(V3 p) const {
        float r[4];
        for (int i = 0; i < 4; ++i) r[i] = m[i][0] * p.x + m[i][1] * p.y + m[i][2] * p.z + m[i][3];
        if (r[3] != 1.0f && r[3] != 0.0f) return {r[0] / r[3], r[1] / r[3], r[2] / r[3]};
        return {r[0], r[1], r[2]};
    }
};
bool invert(const Mat4& in, Mat4& out);  // false when singular (runtime.cpp)

struct Region { V3 min, max; };
struct LineSegment { V3 start, end; };

#pragma pack(push, 1)
struct ContourData { V3* all_points; int32_t* contour_counts; uint32_t num_contours; uint32_t total_points; };
#pragma pack(pop)

struct MmgsOptions {
    double hausd, hmin, hmax, hgrad, ridge_angle;
    bool detect_ridges;
    bool no_insert;
    int32_t verbosity;
};
static_assert(sizeof(MmgsOptions) == 48, "OBSARIA_MMGS_OPTIONS layout");

// An immutable field node: negative inside, 0 on the surface, positive outside, model units.
struct Node {
    virtual ~Node() = default;
    virtual float eval(V3 p) const = 0;
    // Conservative world bounds; false when unbounded.
    virtual bool bounds(V3& mn, V3& mx) const { (void)mn; (void)mx; return false; }
};
using NodeP = std::shared_ptr<const Node>;
struct NodeH { NodeP n; };

inline const NodeP* node(void* h) { return h ? &static_cast<NodeH*>(h)->n : nullptr; }
inline void* wrap(NodeP n) { return n ? new NodeH{std::move(n)} : nullptr; }
// Central-difference gradient, step ~1e-4 * max(1, |p|).
V3 gradient(const Node& n, V3 p);

constexpr float kEmpty = 1e30f;  // value of empty geometry

// Round union / intersection with fillet radius r (r <= 0: hard).
inline float roundUnion(float a, float b, float r) {
    if (!(r > 0)) return std::min(a, b);
    float u = std::max(r - a, 0.0f), v = std::max(r - b, 0.0f);
    return std::max(r, std::min(a, b)) - std::sqrt(u * u + v * v);
}
inline float roundIntersection(float a, float b, float r) {
    if (!(r > 0)) return std::max(a, b);
    float u = std::max(r + a, 0.0f), v = std::max(r + b, 0.0f);
    return std::min(-r, std::max(a, b)) + std::sqrt(u * u + v * v);
}

// A plain triangle/quad mesh, 0-based indices; the Mesh handle points at one of these.
struct MeshData {
    std::vector<V3> vertices;
    std::vector<std::array<int32_t, 3>> tris;
    std::vector<std::array<int32_t, 4>> quads;
};

}  // namespace obs
