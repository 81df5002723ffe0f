// ObsariaRuntime: the ImplicitGeometry exports (shared-ptr field nodes): primitives, a clip box, a sampled
// scalar volume, booleans, round list operations, offset, shell, blend and morph.
#include "runtime.h"
#include "volume.h"

#include <openvdb/tools/Interpolation.h>

namespace obs {
namespace {

struct Aabb {
    V3 mn{0, 0, 0}, mx{0, 0, 0};
    bool ok = false;
};

Aabb boundsOf(const Node& n) {
    Aabb b;
    b.ok = n.bounds(b.mn, b.mx);
    return b;
}

Aabb grow(Aabb b, float d) {
    if (b.ok && d > 0) { b.mn = b.mn - V3{d, d, d}; b.mx = b.mx + V3{d, d, d}; }
    return b;
}

// Union of boxes: unbounded as soon as one member is.
Aabb unite(const Aabb& a, const Aabb& b) {
    if (!a.ok || !b.ok) return {};
    return {vmin(a.mn, b.mn), vmax(a.mx, b.mx), true};
}

// Intersection of boxes: either bound alone suffices; an empty overlap collapses to a point.
Aabb meet(const Aabb& a, const Aabb& b) {
    if (!a.ok) return b;
    if (!b.ok) return a;
    Aabb r{vmax(a.mn, b.mn), vmin(a.mx, b.mx), true};
    r.mx = vmax(r.mx, r.mn);
    return r;
}

V3 centre(const Aabb& b) { return (b.mn + b.mx) * 0.5f; }

// A node that knows its bounds at construction.
struct Bounded : Node {
    Aabb box;
    bool bounds(V3& mn, V3& mx) const override {
        if (!box.ok) return false;
        mn = box.mn;
        mx = box.mx;
        return true;
    }
};

struct Empty : Node {
    float eval(V3) const override { return kEmpty; }
};

struct Sphere : Bounded {
    V3 c; float r;
    Sphere(V3 c_, float r_) : c(c_), r(r_) { box = {c - V3{r, r, r}, c + V3{r, r, r}, true}; }
    float eval(V3 p) const override { return length(p - c) - r; }
};

struct Capsule : Bounded {
    V3 a, b; float r;
    Capsule(V3 a_, V3 b_, float r_) : a(a_), b(b_), r(r_) {
        V3 e{r, r, r};
        box = {vmin(a, b) - e, vmax(a, b) + e, true};
    }
    float eval(V3 p) const override {
        V3 pa = p - a, ba = b - a;
        float l2 = dot(ba, ba);
        float t = l2 > 0 ? std::clamp(dot(pa, ba) / l2, 0.0f, 1.0f) : 0.0f;
        return length(pa - ba * t) - r;
    }
};

// Rounded box inside [mn, mx]; r = 0 gives the exact box.
struct RoundBox : Bounded {
    V3 c, h; float r;
    RoundBox(V3 mn, V3 mx, float r_) {
        V3 lo = vmin(mn, mx), hi = vmax(mn, mx);
        c = (lo + hi) * 0.5f;
        h = (hi - lo) * 0.5f;
        r = std::clamp(r_, 0.0f, std::min(h.x, std::min(h.y, h.z)));
        box = {lo, hi, true};
    }
    float eval(V3 p) const override {
        V3 q{std::fabs(p.x - c.x) - h.x + r, std::fabs(p.y - c.y) - h.y + r, std::fabs(p.z - c.z) - h.z + r};
        return length(vmax(q, {0, 0, 0})) + std::min(std::max(q.x, std::max(q.y, q.z)), 0.0f) - r;
    }
};

struct HalfSpace : Node {
    V3 o, n;
    float eval(V3 p) const override { return dot(p - o, n); }
};

struct Clip : Bounded {
    NodeP f; Mat4 w; V3 mn, mx; float s;
    float eval(V3 p) const override { return std::max(f->eval(p), sdBox(w.apply(p), mn, mx) / s); }
};

struct Sampled : Bounded {
    openvdb::FloatGrid::Ptr g;
    float eval(V3 p) const override {
        auto acc = g->getConstUnsafeAccessor();
        float v = 0;
        openvdb::tools::BoxSampler::sample(acc, g->transform().worldToIndex(openvdb::Vec3d(p.x, p.y, p.z)), v);
        return v;
    }
};

struct Binary : Bounded {
    enum Op { Min, Max, Diff } op;
    NodeP a, b;
    float eval(V3 p) const override {
        float va = a->eval(p), vb = b->eval(p);
        return op == Min ? std::min(va, vb) : op == Max ? std::max(va, vb) : std::max(va, -vb);
    }
};

// Left fold of min / max, or of the round union / intersection with r = r(p) when r is set.
struct Fold : Bounded {
    bool unionOp;
    std::vector<NodeP> m;
    NodeP r;
    float eval(V3 p) const override {
        float rad = r ? r->eval(p) : 0.0f;
        float acc = m[0]->eval(p);
        for (size_t i = 1; i < m.size(); ++i) {
            float v = m[i]->eval(p);
            acc = unionOp ? roundUnion(acc, v, rad) : roundIntersection(acc, v, rad);
        }
        return acc;
    }
};

struct RoundDiff : Bounded {
    NodeP a, b, r;
    float eval(V3 p) const override { return roundIntersection(a->eval(p), -b->eval(p), r->eval(p)); }
};

struct OffsetN : Bounded {
    NodeP a, o;
    float eval(V3 p) const override { return a->eval(p) - o->eval(p); }
};

struct ShellN : Bounded {
    NodeP a, t;
    float eval(V3 p) const override {
        float v = a->eval(p);
        return std::max(v, -v - t->eval(p));
    }
};

struct BlendN : Bounded {
    NodeP a, b, t, bulge;  // bulge NULL: morph (t unclamped, no swell)
    float eval(V3 p) const override {
        float tv = t->eval(p);
        if (!bulge) return (1 - tv) * a->eval(p) + tv * b->eval(p);
        tv = std::clamp(tv, 0.0f, 1.0f);
        return (1 - tv) * a->eval(p) + tv * b->eval(p) - bulge->eval(p) * std::sin(3.14159265f * tv);
    }
};

template <class T, class... A>
void* make(A&&... args) { return wrap(std::make_shared<T>(std::forward<A>(args)...)); }

// Folded bounds of a list: union, or intersection; round unions grow by the fillet at the centre.
void* list(void* const* hs, uint32_t n, void* rh, bool unionOp) {
    if (!hs || n == 0) return nullptr;
    auto f = std::make_shared<Fold>();
    f->unionOp = unionOp;
    if (rh) {
        if (!node(rh)) return nullptr;
        f->r = *node(rh);
    }
    for (uint32_t i = 0; i < n; ++i) {
        const NodeP* m = node(hs[i]);
        if (!m) return nullptr;
        f->m.push_back(*m);
        Aabb b = boundsOf(**m);
        f->box = i == 0 ? b : unionOp ? unite(f->box, b) : meet(f->box, b);
    }
    if (unionOp && f->r && f->box.ok) f->box = grow(f->box, f->r->eval(centre(f->box)));
    return wrap(f);
}

void* binary(void* ha, void* hb, Binary::Op op) {
    if (!node(ha) || !node(hb)) return nullptr;
    auto n = std::make_shared<Binary>();
    n->op = op;
    n->a = *node(ha);
    n->b = *node(hb);
    Aabb a = boundsOf(*n->a), b = boundsOf(*n->b);
    n->box = op == Binary::Min ? unite(a, b) : op == Binary::Max ? meet(a, b) : a;
    return wrap(n);
}

}  // namespace
}  // namespace obs

using namespace obs;

OBS_EXPORT void* ImplicitGeometry_Create() { OBS_GUARD(nullptr, return make<Empty>();); }

OBS_EXPORT void ImplicitGeometry_Destroy(void* h) {
    try { delete static_cast<NodeH*>(h); } catch (...) {}
}

OBS_EXPORT void* ImplicitGeometry_Copy(void* h) { OBS_GUARD(nullptr, return node(h) ? wrap(*node(h)) : nullptr;); }

OBS_EXPORT void* ImplicitGeometry_Sphere(const V3* c, float r) {
    OBS_GUARD(nullptr, return c ? make<Sphere>(*c, r) : nullptr;);
}

OBS_EXPORT void* ImplicitGeometry_Capsule(const V3* a, const V3* b, float r) {
    OBS_GUARD(nullptr, return a && b ? make<Capsule>(*a, *b, r) : nullptr;);
}

OBS_EXPORT void* ImplicitGeometry_BoxMinMax(const V3* mn, const V3* mx) {
    OBS_GUARD(nullptr, return mn && mx ? make<RoundBox>(*mn, *mx, 0.0f) : nullptr;);
}

OBS_EXPORT void* ImplicitGeometry_RoundedBox(const V3* mn, const V3* mx, float r) {
    OBS_GUARD(nullptr, return mn && mx ? make<RoundBox>(*mn, *mx, r) : nullptr;);
}

OBS_EXPORT void* ImplicitGeometry_Plane(const V3* o, const V3* n) {
    OBS_GUARD(nullptr, {
        if (!o || !n || !(length(*n) > 0)) return nullptr;
        auto h = std::make_shared<HalfSpace>();
        h->o = *o;
        h->n = *n * (1.0f / length(*n));
        return wrap(h);
    });
}

OBS_EXPORT void* ImplicitGeometry_ClipToBox(void* f, const Mat4* worldToBox, const V3* mn, const V3* mx) {
    OBS_GUARD(nullptr, {
        Mat4 inv;
        if (!node(f) || !worldToBox || !mn || !mx || !invert(*worldToBox, inv)) return nullptr;
        auto c = std::make_shared<Clip>();
        c->f = *node(f);
        c->w = *worldToBox;
        c->mn = vmin(*mn, *mx);
        c->mx = vmax(*mn, *mx);
        // Box-space distances shrink back to world units by the largest axis scale of W.
        c->s = 0;
        for (int j = 0; j < 3; ++j)
            c->s = std::max(c->s, length({c->w.m[0][j], c->w.m[1][j], c->w.m[2][j]}));
        if (!(c->s > 0)) return nullptr;
        Aabb b{inv.apply(c->mn), inv.apply(c->mn), true};
        for (int i = 1; i < 8; ++i) {
            V3 q = inv.apply({i & 1 ? c->mx.x : c->mn.x, i & 2 ? c->mx.y : c->mn.y, i & 4 ? c->mx.z : c->mn.z});
            b.mn = vmin(b.mn, q);
            b.mx = vmax(b.mx, q);
        }
        c->box = meet(b, boundsOf(*c->f));
        return wrap(c);
    });
}

OBS_EXPORT void* ImplicitGeometry_FromScalarVolume(void* sv) {
    OBS_GUARD(nullptr, {
        openvdb::FloatGrid* g = grid(sv);
        if (!g) return nullptr;
        auto s = std::make_shared<Sampled>();
        s->g = g->deepCopy();
        openvdb::CoordBBox cb = s->g->evalActiveVoxelBoundingBox();
        if (!cb.empty()) {
            // World bounds of the active voxels, one voxel of margin for the trilinear support.
            openvdb::BBoxd wb = s->g->transform().indexToWorld(
                openvdb::BBoxd(cb.min().asVec3d() - openvdb::Vec3d(1), cb.max().asVec3d() + openvdb::Vec3d(1)));
            s->box = {{float(wb.min().x()), float(wb.min().y()), float(wb.min().z())},
                      {float(wb.max().x()), float(wb.max().y()), float(wb.max().z())}, true};
        }
        return wrap(s);
    });
}

OBS_EXPORT void* ImplicitGeometry_Union(void* a, void* b) { OBS_GUARD(nullptr, return binary(a, b, Binary::Min);); }
OBS_EXPORT void* ImplicitGeometry_Intersection(void* a, void* b) { OBS_GUARD(nullptr, return binary(a, b, Binary::Max);); }
OBS_EXPORT void* ImplicitGeometry_Difference(void* a, void* b) { OBS_GUARD(nullptr, return binary(a, b, Binary::Diff);); }

OBS_EXPORT void* ImplicitGeometry_RoundDifference(void* a, void* b, void* r) {
    OBS_GUARD(nullptr, {
        if (!node(a) || !node(b) || !node(r)) return nullptr;
        auto d = std::make_shared<RoundDiff>();
        d->a = *node(a);
        d->b = *node(b);
        d->r = *node(r);
        d->box = boundsOf(*d->a);
        return wrap(d);
    });
}

OBS_EXPORT void* ImplicitGeometry_ListUnion(void* const* hs, uint32_t n) { OBS_GUARD(nullptr, return list(hs, n, nullptr, true);); }
OBS_EXPORT void* ImplicitGeometry_ListIntersection(void* const* hs, uint32_t n) {
    OBS_GUARD(nullptr, return list(hs, n, nullptr, false););
}
OBS_EXPORT void* ImplicitGeometry_ListRoundUnion(void* const* hs, uint32_t n, void* r) {
    OBS_GUARD(nullptr, return r ? list(hs, n, r, true) : nullptr;);
}
OBS_EXPORT void* ImplicitGeometry_ListRoundIntersection(void* const* hs, uint32_t n, void* r) {
    OBS_GUARD(nullptr, return r ? list(hs, n, r, false) : nullptr;);
}

OBS_EXPORT void* ImplicitGeometry_Offset(void* a, void* o) {
    OBS_GUARD(nullptr, {
        if (!node(a) || !node(o)) return nullptr;
        auto n = std::make_shared<OffsetN>();
        n->a = *node(a);
        n->o = *node(o);
        n->box = boundsOf(*n->a);
        if (n->box.ok) n->box = grow(n->box, n->o->eval(centre(n->box)));
        return wrap(n);
    });
}

OBS_EXPORT void* ImplicitGeometry_Shell(void* a, void* t) {
    OBS_GUARD(nullptr, {
        if (!node(a) || !node(t)) return nullptr;
        auto n = std::make_shared<ShellN>();
        n->a = *node(a);
        n->t = *node(t);
        n->box = boundsOf(*n->a);
        return wrap(n);
    });
}

OBS_EXPORT void* ImplicitGeometry_Blend(void* a, void* b, void* t, void* bulge) {
    OBS_GUARD(nullptr, {
        if (!node(a) || !node(b) || !node(t) || !node(bulge)) return nullptr;
        auto n = std::make_shared<BlendN>();
        n->a = *node(a);
        n->b = *node(b);
        n->t = *node(t);
        n->bulge = *node(bulge);
        n->box = unite(boundsOf(*n->a), boundsOf(*n->b));
        if (n->box.ok) n->box = grow(n->box, n->bulge->eval(centre(n->box)));
        return wrap(n);
    });
}

OBS_EXPORT void* ImplicitGeometry_Morph(void* a, void* b, void* t) {
    OBS_GUARD(nullptr, {
        if (!node(a) || !node(b) || !node(t)) return nullptr;
        auto n = std::make_shared<BlendN>();
        n->a = *node(a);
        n->b = *node(b);
        n->t = *node(t);
        n->box = unite(boundsOf(*n->a), boundsOf(*n->b));
        return wrap(n);
    });
}
