// ObsariaRuntime: the ImplicitGeometry2D exports (2D leaves read x and y only, so they are unbounded) and the
// loft between two 2D shapes.
#include "runtime.h"

OBS_EXPORT void* ImplicitGeometry_Create();
OBS_EXPORT void ImplicitGeometry_Destroy(void* h);
OBS_EXPORT void* ImplicitGeometry_Copy(void* h);
OBS_EXPORT void* ImplicitGeometry_Intersection(void* a, void* b);
OBS_EXPORT void* ImplicitGeometry_ListUnion(void* const* hs, uint32_t n);
OBS_EXPORT void* ImplicitGeometry_ListIntersection(void* const* hs, uint32_t n);

namespace obs {
namespace {

float len2(float x, float y) { return std::sqrt(x * x + y * y); }

struct Circle : Node {
    V3 c; float r;
    float eval(V3 p) const override { return len2(p.x - c.x, p.y - c.y) - r; }
};

struct Ring : Node {
    V3 c; float mid, half;
    float eval(V3 p) const override { return std::fabs(len2(p.x - c.x, p.y - c.y) - mid) - half; }
};

// Rounded rectangle inside [mn, mx] (r = 0: exact rectangle).
struct Rect : Node {
    float cx, cy, hx, hy, r;
    float eval(V3 p) const override {
        float qx = std::fabs(p.x - cx) - hx + r, qy = std::fabs(p.y - cy) - hy + r;
        return len2(std::max(qx, 0.0f), std::max(qy, 0.0f)) + std::min(std::max(qx, qy), 0.0f) - r;
    }
};

// Polygon loops: distance to the nearest edge, inside by even-odd crossings over every loop.
struct Loops : Node {
    struct Edge { float ax, ay, ex, ey, inv; };
    std::vector<Edge> edges;

    void addLoop(const V3* v, uint32_t n) {
        for (uint32_t i = 0; i < n; ++i) {
            const V3& a = v[i];
            const V3& b = v[(i + 1) % n];
            float ex = b.x - a.x, ey = b.y - a.y, l2 = ex * ex + ey * ey;
            if (l2 > 0) edges.push_back({a.x, a.y, ex, ey, 1.0f / l2});
        }
    }
    float eval(V3 p) const override {
        float d = std::numeric_limits<float>::max();
        bool inside = false;
        for (const Edge& e : edges) {
            float wx = p.x - e.ax, wy = p.y - e.ay;
            float t = std::clamp((wx * e.ex + wy * e.ey) * e.inv, 0.0f, 1.0f);
            float bx = wx - e.ex * t, by = wy - e.ey * t;
            d = std::min(d, bx * bx + by * by);
            bool up = p.y >= e.ay, below = p.y < e.ay + e.ey, left = e.ex * wy > e.ey * wx;
            if ((up && below && left) || (!up && !below && !left)) inside = !inside;
        }
        return inside ? -std::sqrt(d) : std::sqrt(d);
    }
};

// t = clamp((z - hA) / (hB - hA), 0, 1); (1 - t) a(x, y) + t b(x, y) - bulge sin(pi t), cut to the slab.
struct Loft : Node {
    NodeP a, b, bulge;
    float hA, hB;
    float eval(V3 p) const override {
        float t = hB != hA ? std::clamp((p.z - hA) / (hB - hA), 0.0f, 1.0f) : 0.0f;
        V3 q{p.x, p.y, 0};
        float d = (1 - t) * a->eval(q) + t * b->eval(q) - bulge->eval(p) * std::sin(3.14159265f * t);
        return std::max(d, std::fabs(p.z - 0.5f * (hA + hB)) - 0.5f * std::fabs(hB - hA));
    }
};

}  // namespace
}  // namespace obs

using namespace obs;

OBS_EXPORT void* ImplicitGeometry2D_Create() { return ImplicitGeometry_Create(); }
OBS_EXPORT void ImplicitGeometry2D_Destroy(void* h) { ImplicitGeometry_Destroy(h); }
OBS_EXPORT void* ImplicitGeometry2D_Copy(void* h) { return ImplicitGeometry_Copy(h); }
OBS_EXPORT void* ImplicitGeometry2D_Intersection(void* a, void* b) { return ImplicitGeometry_Intersection(a, b); }
OBS_EXPORT void* ImplicitGeometry2D_ListUnion(void* const* hs, uint32_t n) { return ImplicitGeometry_ListUnion(hs, n); }
OBS_EXPORT void* ImplicitGeometry2D_ListIntersection(void* const* hs, uint32_t n) {
    return ImplicitGeometry_ListIntersection(hs, n);
}

OBS_EXPORT void* ImplicitGeometry2D_Circle(const V3* c, float r) {
    OBS_GUARD(nullptr, {
        if (!c) return nullptr;
        auto n = std::make_shared<Circle>();
        n->c = *c;
        n->r = r;
        return wrap(n);
    });
}

OBS_EXPORT void* ImplicitGeometry2D_Ring(const V3* c, float rin, float rout) {
    OBS_GUARD(nullptr, {
        if (!c) return nullptr;
        auto n = std::make_shared<Ring>();
        n->c = *c;
        n->mid = 0.5f * (rin + rout);
        n->half = 0.5f * std::fabs(rout - rin);
        return wrap(n);
    });
}

OBS_EXPORT void* ImplicitGeometry2D_Polygon(const V3* c, uint32_t sides, float r) {
    OBS_GUARD(nullptr, {
        // Fewer than 3 sides, or a negative count wrapped to a huge one, is refused.
        if (!c || sides < 3 || sides > (1u << 20)) return nullptr;
        std::vector<V3> v(sides);
        for (uint32_t k = 0; k < sides; ++k) {
            double a = 2.0 * 3.141592653589793 * k / sides;  // a vertex on +X
            v[k] = {c->x + float(r * std::cos(a)), c->y + float(r * std::sin(a)), 0};
        }
        auto n = std::make_shared<Loops>();
        n->addLoop(v.data(), sides);
        return wrap(n);
    });
}

OBS_EXPORT void* ImplicitGeometry2D_Polyline(const V3* pts, uint32_t count) {
    OBS_GUARD(nullptr, {
        if (!pts || count < 3) return nullptr;
        auto n = std::make_shared<Loops>();
        n->addLoop(pts, count);
        return n->edges.empty() ? nullptr : wrap(n);
    });
}

OBS_EXPORT void* ImplicitGeometry2D_PolylineGroup(const V3* pts, const uint32_t* loopSizes, uint32_t nLoops) {
    OBS_GUARD(nullptr, {
        if (!pts || !loopSizes || nLoops == 0) return nullptr;
        auto n = std::make_shared<Loops>();
        size_t at = 0;
        for (uint32_t i = 0; i < nLoops; ++i) {
            n->addLoop(pts + at, loopSizes[i]);
            at += loopSizes[i];
        }
        return n->edges.empty() ? nullptr : wrap(n);
    });
}

static void* rect(const V3* mn, const V3* mx, float r) {
    if (!mn || !mx) return nullptr;
    auto n = std::make_shared<Rect>();
    n->cx = 0.5f * (mn->x + mx->x);
    n->cy = 0.5f * (mn->y + mx->y);
    n->hx = 0.5f * std::fabs(mx->x - mn->x);
    n->hy = 0.5f * std::fabs(mx->y - mn->y);
    n->r = std::clamp(r, 0.0f, std::min(n->hx, n->hy));
    return wrap(n);
}

OBS_EXPORT void* ImplicitGeometry2D_Rectangle(const V3* mn, const V3* mx) { OBS_GUARD(nullptr, return rect(mn, mx, 0);); }

OBS_EXPORT void* ImplicitGeometry2D_RoundedRectangle(const V3* mn, const V3* mx, float r) {
    OBS_GUARD(nullptr, return rect(mn, mx, r););
}

OBS_EXPORT void* ImplicitGeometry_Loft(void* a, void* b, float hA, float hB, void* bulge) {
    OBS_GUARD(nullptr, {
        if (!node(a) || !node(b) || !node(bulge)) return nullptr;
        auto n = std::make_shared<Loft>();
        n->a = *node(a);
        n->b = *node(b);
        n->bulge = *node(bulge);
        n->hA = hA;
        n->hB = hB;
        return wrap(n);
    });
}
