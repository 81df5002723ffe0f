// ObsariaRuntime: Field exports — leaves, arithmetic, transform, remap, evaluation, contours and bounds.
#include "runtime.h"

#include <cstdlib>
#include <cstring>
#include <unordered_map>

#include <tbb/parallel_for.h>

using namespace obs;

namespace {

// ---- leaves ----

struct Constant : Node {
    float c;
    explicit Constant(float v) : c(v) {}
    float eval(V3) const override { return c; }
};

struct Coord : Node {
    int axis;
    explicit Coord(int a) : axis(a) {}
    float eval(V3 p) const override { return axis == 0 ? p.x : axis == 1 ? p.y : p.z; }
};

float segmentDistance(V3 p, V3 a, V3 b) {
    V3 ab = b - a, ap = p - a;
    float len2 = dot(ab, ab);
    float t = len2 > 0 ? std::clamp(dot(ap, ab) / len2, 0.0f, 1.0f) : 0.0f;
    return length(ap - ab * t);
}

struct Polyline : Node {
    std::vector<V3> pts;  // one point: distance to it
    explicit Polyline(std::vector<V3> p) : pts(std::move(p)) {}
    float eval(V3 p) const override {
        if (pts.size() == 1) return length(p - pts[0]);
        float d = std::numeric_limits<float>::infinity();
        for (size_t i = 0; i + 1 < pts.size(); ++i) d = std::min(d, segmentDistance(p, pts[i], pts[i + 1]));
        return d;
    }
};

// ---- combinations (inputs kept alive by shared_ptr) ----

template <class Op>
struct Unary : Node {
    NodeP a;
    Op op;
    Unary(NodeP n, Op o) : a(std::move(n)), op(o) {}
    float eval(V3 p) const override { return op(a->eval(p)); }
};

template <class Op>
struct Binary : Node {
    NodeP a, b;
    Op op;
    Binary(NodeP x, NodeP y, Op o) : a(std::move(x)), b(std::move(y)), op(o) {}
    float eval(V3 p) const override { return op(a->eval(p), b->eval(p)); }
};

template <class Op>
void* unary(void* h, Op op) {
    const NodeP* a = node(h);
    if (!a) return nullptr;
    return wrap(std::make_shared<Unary<Op>>(*a, op));
}

template <class Op>
void* binary(void* ha, void* hb, Op op) {
    const NodeP *a = node(ha), *b = node(hb);
    if (!a || !b) return nullptr;
    return wrap(std::make_shared<Binary<Op>>(*a, *b, op));
}

struct Remap : Node {
    NodeP f, fx, fy, fz;
    Remap(NodeP a, NodeP x, NodeP y, NodeP z) : f(std::move(a)), fx(std::move(x)), fy(std::move(y)), fz(std::move(z)) {}
    float eval(V3 p) const override { return f->eval({fx->eval(p), fy->eval(p), fz->eval(p)}); }
};

struct Transformed : Node {
    NodeP f;
    Mat4 m;
    Transformed(NodeP a, const Mat4& t) : f(std::move(a)), m(t) {}
    float eval(V3 p) const override { return f->eval(m.apply(p)); }
};

// ---- contours ----

struct Contours {
    std::vector<V3> points;
    std::vector<int32_t> counts;
};

// Marching squares over an (nx+1) x (ny+1) grid of samples; segments joined into polylines.
Contours marchingSquares(const std::vector<float>& v, int nx, int ny, V3 origin, float dx, float dy) {
    auto at = [&](int i, int j) { return v[size_t(j) * (nx + 1) + i]; };
    // Edge ids: horizontal edge (i,j)-(i+1,j) = 2*(j*(nx+1)+i), vertical edge (i,j)-(i,j+1) = that + 1.
    auto hEdge = [&](int i, int j) { return int64_t(2) * (int64_t(j) * (nx + 1) + i); };
    auto vEdge = [&](int i, int j) { return int64_t(2) * (int64_t(j) * (nx + 1) + i) + 1; };
    auto crossing = [](float a, float b) {
        float t = a / (a - b);
        return std::isfinite(t) ? std::clamp(t, 0.0f, 1.0f) : 0.5f;
    };
    auto edgePoint = [&](int64_t e) {
        int64_t k = e / 2;
        int i = int(k % (nx + 1)), j = int(k / (nx + 1));
        float a = at(i, j);
        if (e % 2 == 0) return V3{origin.x + (i + crossing(a, at(i + 1, j))) * dx, origin.y + j * dy, origin.z};
        return V3{origin.x + i * dx, origin.y + (j + crossing(a, at(i, j + 1))) * dy, origin.z};
    };

    std::vector<std::pair<int64_t, int64_t>> segs;
    for (int j = 0; j < ny; ++j)
        for (int i = 0; i < nx; ++i) {
            float a = at(i, j), b = at(i + 1, j), c = at(i + 1, j + 1), d = at(i, j + 1);
            int code = (a < 0) | ((b < 0) << 1) | ((c < 0) << 2) | ((d < 0) << 3);
            if (code == 0 || code == 15) continue;
            int64_t s = hEdge(i, j), e = vEdge(i + 1, j), n = hEdge(i, j + 1), w = vEdge(i, j);
            bool centreIn = (a + b + c + d) * 0.25f < 0;
            switch (code) {
                case 1: case 14: segs.push_back({w, s}); break;
                case 2: case 13: segs.push_back({s, e}); break;
                case 3: case 12: segs.push_back({w, e}); break;
                case 4: case 11: segs.push_back({e, n}); break;
                case 6: case 9: segs.push_back({s, n}); break;
                case 7: case 8: segs.push_back({w, n}); break;
                case 5:  // a and c inside
                    if (centreIn) { segs.push_back({w, n}); segs.push_back({s, e}); }
                    else { segs.push_back({w, s}); segs.push_back({e, n}); }
                    break;
                case 10:  // b and d inside
                    if (centreIn) { segs.push_back({w, s}); segs.push_back({e, n}); }
                    else { segs.push_back({s, e}); segs.push_back({w, n}); }
                    break;
            }
        }

    std::unordered_multimap<int64_t, size_t> byEdge;
    byEdge.reserve(segs.size() * 2);
    for (size_t k = 0; k < segs.size(); ++k) {
        byEdge.emplace(segs[k].first, k);
        byEdge.emplace(segs[k].second, k);
    }
    std::vector<char> used(segs.size(), 0);
    auto nextSeg = [&](int64_t edge) -> long {
        auto range = byEdge.equal_range(edge);
        for (auto it = range.first; it != range.second; ++it)
            if (!used[it->second]) return long(it->second);
        return -1;
    };
    auto degree = [&](int64_t edge) { return byEdge.count(edge); };

    Contours out;
    auto trace = [&](size_t first, int64_t start) {
        std::vector<int64_t> chain{start};
        long k = long(first);
        int64_t cur = start;
        while (k >= 0) {
            used[k] = 1;
            cur = segs[k].first == cur ? segs[k].second : segs[k].first;
            chain.push_back(cur);
            if (cur == start) break;
            k = nextSeg(cur);
        }
        // A sample exactly on the surface ends two edges at one point: keep it once.
        size_t begin = out.points.size();
        for (int64_t e : chain) {
            V3 p = edgePoint(e);
            const V3* q = out.points.size() == begin ? nullptr : &out.points.back();
            if (!q || p.x != q->x || p.y != q->y || p.z != q->z) out.points.push_back(p);
        }
        out.counts.push_back(int32_t(out.points.size() - begin));
    };
    // Open chains start at an end (an edge used once), then what is left are closed loops.
    for (size_t k = 0; k < segs.size(); ++k) {
        if (used[k]) continue;
        if (degree(segs[k].first) == 1) trace(k, segs[k].first);
        else if (degree(segs[k].second) == 1) trace(k, segs[k].second);
    }
    for (size_t k = 0; k < segs.size(); ++k)
        if (!used[k]) trace(k, segs[k].first);
    return out;
}

// ---- tight bounds ----

struct Tightener {
    const Node& f;
    uint32_t depth;
    bool any = false;
    V3 mn{}, mx{};

    void add(V3 a, V3 b) {
        if (!any) { mn = a; mx = b; any = true; return; }
        mn = vmin(mn, a);
        mx = vmax(mx, b);
    }
    bool inside(V3 a, V3 b) const {
        return any && a.x >= mn.x && a.y >= mn.y && a.z >= mn.z && b.x <= mx.x && b.y <= mx.y && b.z <= mx.z;
    }
    void visit(V3 a, V3 b, uint32_t level) {
        if (inside(a, b)) return;  // nothing below can grow the result
        V3 c = (a + b) * 0.5f;
        float half = length(b - a) * 0.5f;
        float v = f.eval(c);
        if (!(v <= half)) return;  // no f <= 0 in this cell (Lipschitz 1)
        if (level == depth || v <= -half) { add(a, b); return; }
        for (int k = 0; k < 8; ++k) {
            V3 lo{k & 1 ? c.x : a.x, k & 2 ? c.y : a.y, k & 4 ? c.z : a.z};
            V3 hi{k & 1 ? b.x : c.x, k & 2 ? b.y : c.y, k & 4 ? b.z : c.z};
            visit(lo, hi, level + 1);
        }
    }
};

}  // namespace

OBS_EXPORT void* Field_Copy(void* field) {
    OBS_GUARD(nullptr, {
        const NodeP* n = node(field);
        return n ? wrap(*n) : nullptr;
    });
}

OBS_EXPORT void Field_Destroy(void* field) { delete static_cast<NodeH*>(field); }

OBS_EXPORT float Field_EvaluateAtPoint(void* field, const V3* point) {
    OBS_GUARD(0.0f, {
        const NodeP* n = node(field);
        if (!n || !point) return 0.0f;
        return (*n)->eval(*point);
    });
}

OBS_EXPORT bool Field_EvaluateGradient(void* field, const V3* point, V3* out) {
    OBS_GUARD(false, {
        const NodeP* n = node(field);
        if (!n || !point || !out) return false;
        *out = gradient(**n, *point);
        return true;
    });
}

OBS_EXPORT float* Field_EvaluateAtPoints(void* field, const V3* points, uint32_t count) {
    OBS_GUARD(nullptr, {
        const NodeP* n = node(field);
        if (!n || !points || count == 0) return nullptr;
        float* out = static_cast<float*>(std::malloc(sizeof(float) * count));
        if (!out) return nullptr;
        const Node& f = **n;
        tbb::parallel_for(tbb::blocked_range<uint32_t>(0, count), [&](const tbb::blocked_range<uint32_t>& r) {
            for (uint32_t i = r.begin(); i != r.end(); ++i) out[i] = f.eval(points[i]);
        });
        return out;
    });
}

OBS_EXPORT void FreeFloatArray(float* data) { std::free(data); }

OBS_EXPORT bool Field_EvaluateGradientAtPointsInto(void* field, const V3* points, uint32_t count, float* out) {
    OBS_GUARD(false, {
        const NodeP* n = node(field);
        if (!n || !points || !out) return false;
        const Node& f = **n;
        tbb::parallel_for(tbb::blocked_range<uint32_t>(0, count), [&](const tbb::blocked_range<uint32_t>& r) {
            for (uint32_t i = r.begin(); i != r.end(); ++i) {
                V3 g = gradient(f, points[i]);
                out[3 * i] = g.x;
                out[3 * i + 1] = g.y;
                out[3 * i + 2] = g.z;
            }
        });
        return true;
    });
}

OBS_EXPORT ContourData Field_GenerateContour(void* field, const Region* region, float minFeatureSize) {
    ContourData empty{};
    OBS_GUARD(empty, {
        const NodeP* n = node(field);
        if (!n || !region) return empty;
        float w = region->max.x - region->min.x, h = region->max.y - region->min.y;
        if (!(w > 0) || !(h > 0) || !std::isfinite(w) || !std::isfinite(h)) return empty;
        float cell = minFeatureSize > 0 ? minFeatureSize : std::max(w, h) / 256;
        const double maxCells = 4.0e6;
        if (double(w / cell) * double(h / cell) > maxCells) cell = float(std::sqrt(double(w) * h / maxCells));
        int nx = std::max(1, int(std::ceil(w / cell))), ny = std::max(1, int(std::ceil(h / cell)));
        float dx = w / nx, dy = h / ny;
        V3 origin{region->min.x, region->min.y, 0.5f * (region->min.z + region->max.z)};

        std::vector<float> v(size_t(nx + 1) * (ny + 1));
        const Node& f = **n;
        tbb::parallel_for(tbb::blocked_range<int>(0, ny + 1), [&](const tbb::blocked_range<int>& r) {
            for (int j = r.begin(); j != r.end(); ++j)
                for (int i = 0; i <= nx; ++i)
                    v[size_t(j) * (nx + 1) + i] = f.eval({origin.x + i * dx, origin.y + j * dy, origin.z});
        });

        Contours c = marchingSquares(v, nx, ny, origin, dx, dy);
        if (c.points.empty()) return empty;
        ContourData out{};
        out.all_points = static_cast<V3*>(std::malloc(sizeof(V3) * c.points.size()));
        out.contour_counts = static_cast<int32_t*>(std::malloc(sizeof(int32_t) * c.counts.size()));
        if (!out.all_points || !out.contour_counts) {
            std::free(out.all_points);
            std::free(out.contour_counts);
            return empty;
        }
        std::memcpy(out.all_points, c.points.data(), sizeof(V3) * c.points.size());
        std::memcpy(out.contour_counts, c.counts.data(), sizeof(int32_t) * c.counts.size());
        out.num_contours = uint32_t(c.counts.size());
        out.total_points = uint32_t(c.points.size());
        return out;
    });
}

OBS_EXPORT void FreeContourData(const ContourData* data) {
    if (!data) return;
    std::free(data->all_points);
    std::free(data->contour_counts);
}

OBS_EXPORT void* Field_Remap(void* field, void* fieldX, void* fieldY, void* fieldZ) {
    OBS_GUARD(nullptr, {
        const NodeP *f = node(field), *x = node(fieldX), *y = node(fieldY), *z = node(fieldZ);
        if (!f || !x || !y || !z) return nullptr;
        return wrap(std::make_shared<Remap>(*f, *x, *y, *z));
    });
}

OBS_EXPORT void* Field_Transform(void* field, const Mat4* transform) {
    OBS_GUARD(nullptr, {
        const NodeP* f = node(field);
        if (!f || !transform) return nullptr;
        return wrap(std::make_shared<Transformed>(*f, *transform));
    });
}

OBS_EXPORT void* Field_Constant(float value) { OBS_GUARD(nullptr, { return wrap(std::make_shared<Constant>(value)); }); }
OBS_EXPORT void* Field_X() { OBS_GUARD(nullptr, { return wrap(std::make_shared<Coord>(0)); }); }
OBS_EXPORT void* Field_Y() { OBS_GUARD(nullptr, { return wrap(std::make_shared<Coord>(1)); }); }
OBS_EXPORT void* Field_Z() { OBS_GUARD(nullptr, { return wrap(std::make_shared<Coord>(2)); }); }

OBS_EXPORT void* Field_Point(const V3* point) {
    OBS_GUARD(nullptr, {
        if (!point) return nullptr;
        return wrap(std::make_shared<Polyline>(std::vector<V3>{*point}));
    });
}

OBS_EXPORT void* Field_LineSegment(const LineSegment* segment) {
    OBS_GUARD(nullptr, {
        if (!segment) return nullptr;
        return wrap(std::make_shared<Polyline>(std::vector<V3>{segment->start, segment->end}));
    });
}

OBS_EXPORT void* Field_Polyline(const V3* points, uint32_t count) {
    OBS_GUARD(nullptr, {
        if (!points || count == 0) return nullptr;
        return wrap(std::make_shared<Polyline>(std::vector<V3>(points, points + count)));
    });
}

OBS_EXPORT int32_t Field_GetAabb(void* field, V3* min, V3* max) {
    OBS_GUARD(0, {
        const NodeP* f = node(field);
        V3 a{}, b{};
        if (!f || !(*f)->bounds(a, b)) return 0;
        if (min) *min = a;
        if (max) *max = b;
        return 1;
    });
}

OBS_EXPORT bool Field_TightBounds(void* field, V3 seedMin, V3 seedMax, uint32_t depth, V3* outMin, V3* outMax) {
    OBS_GUARD(false, {
        const NodeP* f = node(field);
        if (!f || !outMin || !outMax) return false;
        Tightener t{**f, std::min(depth, 12u)};
        t.visit(vmin(seedMin, seedMax), vmax(seedMin, seedMax), 0);
        if (!t.any) return false;
        *outMin = t.mn;
        *outMax = t.mx;
        return true;
    });
}

OBS_EXPORT void* Field_Add(void* a, void* b) {
    OBS_GUARD(nullptr, { return binary(a, b, [](float u, float v) { return u + v; }); });
}
OBS_EXPORT void* Field_Subtract(void* a, void* b) {
    OBS_GUARD(nullptr, { return binary(a, b, [](float u, float v) { return u - v; }); });
}
OBS_EXPORT void* Field_Multiply(void* a, void* b) {
    OBS_GUARD(nullptr, { return binary(a, b, [](float u, float v) { return u * v; }); });
}
OBS_EXPORT void* Field_Divide(void* a, void* b) {
    OBS_GUARD(nullptr, { return binary(a, b, [](float u, float v) { return u / v; }); });
}
OBS_EXPORT void* Field_Min(void* a, void* b) {
    OBS_GUARD(nullptr, { return binary(a, b, [](float u, float v) { return std::min(u, v); }); });
}
OBS_EXPORT void* Field_Max(void* a, void* b) {
    OBS_GUARD(nullptr, { return binary(a, b, [](float u, float v) { return std::max(u, v); }); });
}
OBS_EXPORT void* Field_Atan2(void* a, void* b) {
    OBS_GUARD(nullptr, { return binary(a, b, [](float u, float v) { return std::atan2(u, v); }); });
}

// f^n for any integer n (n < 0 gives 1 / f^-n, n = 0 gives 1).
OBS_EXPORT void* Field_Pow(void* field, int32_t power) {
    OBS_GUARD(nullptr, { return unary(field, [power](float u) { return float(std::pow(double(u), power)); }); });
}

// n-th root: odd n keeps the sign (cube root of -8 is -2); an even root of a negative value is NaN,
// as Field_Sqrt gives; n < 0 gives 1 / root; n = 0 has no root and fails.
OBS_EXPORT void* Field_NthRoot(void* field, int32_t n) {
    OBS_GUARD(nullptr, {
        if (n == 0) return nullptr;
        double e = 1.0 / n;
        bool odd = n % 2 != 0;
        return unary(field, [e, odd](float u) {
            if (u < 0 && odd) return float(-std::pow(-double(u), e));
            return float(std::pow(double(u), e));
        });
    });
}

OBS_EXPORT void* Field_Sqrt(void* field) {
    OBS_GUARD(nullptr, { return unary(field, [](float u) { return std::sqrt(u); }); });
}
OBS_EXPORT void* Field_Abs(void* field) {
    OBS_GUARD(nullptr, { return unary(field, [](float u) { return std::fabs(u); }); });
}

// a * exp(-(f - b)^2 / (2 c^2)).
OBS_EXPORT void* Field_GaussianWithParams(void* field, float a, float b, float c) {
    OBS_GUARD(nullptr, {
        return unary(field, [a, b, c](float u) { return a * std::exp(-(u - b) * (u - b) / (2 * c * c)); });
    });
}
