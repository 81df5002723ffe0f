// ObsariaRuntime: lattice fields: unions of many spheres, tapered capsules, placed instances and cage-morphed cells.
// Members sit in a bounding-volume tree; unions are hard (min) or round (U_r, r sampled from a fillet field).
#include "runtime.h"

namespace obs {
namespace {

float boxDist(V3 p, V3 mn, V3 mx) { return length(vmax(vmax(mn - p, p - mx), {0, 0, 0})); }
// Members are at least their box distance away, so a box d > 0 away holds no value below t when d >= t.
bool far(float d, float t) { return d > 0 && d >= t; }

// Median-split tree over member boxes; leaves hold up to 4 members.
struct Bvh {
    struct Cell { V3 mn, mx; uint32_t first, count; };  // count 0: children at first and first + 1
    std::vector<Cell> cells;
    std::vector<uint32_t> items;

    void build(const std::vector<V3>& mn, const std::vector<V3>& mx) {
        items.resize(mn.size());
        for (uint32_t i = 0; i < items.size(); ++i) items[i] = i;
        cells.clear();
        cells.push_back({});
        split(0, 0, uint32_t(items.size()), mn, mx);
    }

private:
    void split(uint32_t c, uint32_t lo, uint32_t hi, const std::vector<V3>& mn, const std::vector<V3>& mx) {
        V3 a = mn[items[lo]], b = mx[items[lo]];
        for (uint32_t i = lo + 1; i < hi; ++i) { a = vmin(a, mn[items[i]]); b = vmax(b, mx[items[i]]); }
        cells[c].mn = a;
        cells[c].mx = b;
        if (hi - lo <= 4) { cells[c].first = lo; cells[c].count = hi - lo; return; }
        V3 e = b - a;
        int axis = e.x >= e.y && e.x >= e.z ? 0 : e.y >= e.z ? 1 : 2;
        auto key = [&](uint32_t i) {
            V3 s = mn[i] + mx[i];
            return axis == 0 ? s.x : axis == 1 ? s.y : s.z;
        };
        uint32_t mid = (lo + hi) / 2;
        std::nth_element(items.begin() + lo, items.begin() + mid, items.begin() + hi,
                         [&](uint32_t i, uint32_t j) { return key(i) < key(j); });
        uint32_t left = uint32_t(cells.size());
        cells[c].first = left;
        cells[c].count = 0;
        cells.push_back({});
        cells.push_back({});
        split(left, lo, mid, mn, mx);
        split(left + 1, mid, hi, mn, mx);
    }
};

// A few (member, value) pairs on the stack, more on the heap.
struct Hits {
    std::pair<uint32_t, float> local[32];
    std::vector<std::pair<uint32_t, float>> more;
    uint32_t n = 0;
    void push(uint32_t i, float v) {
        if (n < 32) local[n] = {i, v};
        else {
            if (more.empty()) more.assign(local, local + 32);
            more.push_back({i, v});
        }
        ++n;
    }
    std::pair<uint32_t, float>* begin() { return n <= 32 ? local : more.data(); }
    std::pair<uint32_t, float>* end() { return begin() + n; }
};

// Union of members: min, or with r = fillet(p) > 0 the left fold of U_r over groups (hard min inside a
// group). Members at or above r act as a plain min in that fold, so only the members below r are folded.
struct Lattice : Node {
    std::vector<V3> mn, mx;
    std::vector<uint32_t> group;  // empty: one group per member
    NodeP fillet;
    Bvh bvh;
    V3 bmn{0, 0, 0}, bmx{0, 0, 0};

    virtual float member(uint32_t i, V3 p) const = 0;

    void finish() {
        bvh.build(mn, mx);
        bmn = bvh.cells[0].mn;
        bmx = bvh.cells[0].mx;
        if (fillet) {
            float r = fillet->eval((bmn + bmx) * 0.5f);
            if (r > 0) { bmn = bmn - V3{r, r, r}; bmx = bmx + V3{r, r, r}; }
        }
    }
    bool bounds(V3& a, V3& b) const override {
        a = bmn;
        b = bmx;
        return true;
    }
    float eval(V3 p) const override {
        float r = fillet ? fillet->eval(p) : 0.0f;
        if (!(r > 0)) r = 0;
        float best = kEmpty;
        Hits hits;
        uint32_t stack[128];
        uint32_t top = 0;
        stack[top++] = 0;
        while (top) {
            const Bvh::Cell& c = bvh.cells[stack[--top]];
            if (far(boxDist(p, c.mn, c.mx), std::max(r, best))) continue;
            if (c.count == 0) {
                // Nearer child last, so it is visited first.
                const Bvh::Cell &l = bvh.cells[c.first], &h = bvh.cells[c.first + 1];
                bool leftNear = boxDist(p, l.mn, l.mx) <= boxDist(p, h.mn, h.mx);
                stack[top++] = leftNear ? c.first + 1 : c.first;
                stack[top++] = leftNear ? c.first : c.first + 1;
                continue;
            }
            for (uint32_t k = c.first; k < c.first + c.count; ++k) {
                uint32_t i = bvh.items[k];
                if (far(boxDist(p, mn[i], mx[i]), std::max(r, best))) continue;
                float v = member(i, p);
                best = std::min(best, v);
                if (v < r) hits.push(i, v);
            }
        }
        if (hits.n == 0) return best;
        auto g = [&](uint32_t i) { return group.empty() ? i : group[i]; };
        std::sort(hits.begin(), hits.end(), [&](const auto& x, const auto& y) {
            return g(x.first) != g(y.first) ? g(x.first) < g(y.first) : x.first < y.first;
        });
        float acc = 0, cur = 0;
        bool first = true;
        for (auto* h = hits.begin(); h != hits.end(); ++h) {
            cur = h == hits.begin() || g(h->first) != g(h[-1].first) ? h->second : std::min(cur, h->second);
            if (h + 1 != hits.end() && g(h[1].first) == g(h->first)) continue;
            acc = first ? cur : roundUnion(acc, cur, r);
            first = false;
        }
        return acc;
    }
};

struct Spheres : Lattice {
    std::vector<V3> c;
    std::vector<float> r;
    float member(uint32_t i, V3 p) const override { return length(p - c[i]) - r[i]; }
};

// Tapered capsule: the hull of the end balls (a, r0) and (b, r1).
struct Capsules : Lattice {
    struct Cap { V3 a, b; float r0, r1; };
    std::vector<Cap> caps;
    float member(uint32_t i, V3 p) const override {
        const Cap& k = caps[i];
        double bx = k.b.x - k.a.x, by = k.b.y - k.a.y, bz = k.b.z - k.a.z;
        double px = p.x - k.a.x, py = p.y - k.a.y, pz = p.z - k.a.z;
        double l2 = bx * bx + by * by + bz * bz, rr = double(k.r0) - k.r1, a2 = l2 - rr * rr;
        if (a2 <= 0) {  // one end ball holds the other (or both ends coincide)
            if (k.r0 >= k.r1) return float(std::sqrt(px * px + py * py + pz * pz) - k.r0);
            double qx = p.x - k.b.x, qy = p.y - k.b.y, qz = p.z - k.b.z;
            return float(std::sqrt(qx * qx + qy * qy + qz * qz) - k.r1);
        }
        double y = px * bx + py * by + pz * bz, z = y - l2;
        double wx = px * l2 - bx * y, wy = py * l2 - by * y, wz = pz * l2 - bz * y;
        double x2 = wx * wx + wy * wy + wz * wz, y2 = y * y * l2, z2 = z * z * l2;
        double kk = (rr > 0 ? 1 : rr < 0 ? -1 : 0) * rr * rr * x2;
        if ((z > 0 ? 1 : z < 0 ? -1 : 0) * a2 * z2 > kk) return float(std::sqrt(x2 + z2) / l2 - k.r1);
        if ((y > 0 ? 1 : y < 0 ? -1 : 0) * a2 * y2 < kk) return float(std::sqrt(x2 + y2) / l2 - k.r0);
        return float((std::sqrt(x2 * a2 / l2) + y * rr) / l2 - k.r0);
    }
};

// Smallest column length of the linear part: a conservative uniform scale.
float minScale(const Mat4& t) {
    float s = std::numeric_limits<float>::max();
    for (int j = 0; j < 3; ++j) s = std::min(s, length({t.m[0][j], t.m[1][j], t.m[2][j]}));
    return s;
}

struct Instances : Lattice {
    NodeP base;
    V3 lo, hi;
    std::vector<Mat4> inv;
    std::vector<float> scale;
    float member(uint32_t i, V3 p) const override {
        V3 q = inv[i].apply(p);
        return std::max(base->eval(q), sdBox(q, lo, hi)) * scale[i];
    }
};

// Cells: corner j = x + 2y + 4z of a trilinear cage; points are mapped back to (u, v, w) by Newton.
struct MorphCells : Lattice {
    NodeP base;
    V3 lo, size;
    std::vector<std::array<V3, 8>> cage;
    std::vector<V3> edge;  // mean cage edge length per axis
    std::vector<float> scale;

    static V3 at(const std::array<V3, 8>& c, V3 t, V3* du, V3* dv, V3* dw) {
        V3 r{0, 0, 0};
        *du = *dv = *dw = {0, 0, 0};
        for (int j = 0; j < 8; ++j) {
            float x = j & 1 ? t.x : 1 - t.x, y = j & 2 ? t.y : 1 - t.y, z = j & 4 ? t.z : 1 - t.z;
            float sx = j & 1 ? 1.f : -1.f, sy = j & 2 ? 1.f : -1.f, sz = j & 4 ? 1.f : -1.f;
            r = r + c[j] * (x * y * z);
            *du = *du + c[j] * (sx * y * z);
            *dv = *dv + c[j] * (x * sy * z);
            *dw = *dw + c[j] * (x * y * sz);
        }
        return r;
    }
    float member(uint32_t i, V3 p) const override {
        const auto& c = cage[i];
        V3 t{0.5f, 0.5f, 0.5f};
        for (int it = 0; it < 20; ++it) {
            V3 du, dv, dw;
            V3 e = at(c, t, &du, &dv, &dw) - p;
            float det = dot(du, cross(dv, dw));
            if (!(std::fabs(det) > 1e-20f)) break;
            // Solve J d = e by Cramer's rule.
            V3 d{dot(e, cross(dv, dw)) / det, dot(du, cross(e, dw)) / det, dot(du, cross(dv, e)) / det};
            t = t - d;
            if (std::fabs(d.x) + std::fabs(d.y) + std::fabs(d.z) < 1e-6f) break;
        }
        V3 q{std::max(-t.x, t.x - 1) * edge[i].x, std::max(-t.y, t.y - 1) * edge[i].y, std::max(-t.z, t.z - 1) * edge[i].z};
        float cageD = length(vmax(q, {0, 0, 0})) + std::min(std::max(q.x, std::max(q.y, q.z)), 0.0f);
        V3 r{lo.x + t.x * size.x, lo.y + t.y * size.y, lo.z + t.z * size.z};
        float v = std::max(base->eval(r) * scale[i], cageD);
        float out = boxDist(p, mn[i], mx[i]);
        return out > 0 ? std::max(v, out) : v;
    }
};

template <class T>
void* done(std::shared_ptr<T> n, void* fillet) {
    if (fillet) n->fillet = *node(fillet);
    n->finish();
    return wrap(std::move(n));
}

}  // namespace
}  // namespace obs

using namespace obs;

OBS_EXPORT void* Field_Spheres(const V3* c, const float* r, uint32_t n, void* fillet) {
    OBS_GUARD(nullptr, {
        if (!c || !r || n == 0) return nullptr;
        auto s = std::make_shared<Spheres>();
        s->c.assign(c, c + n);
        s->r.assign(r, r + n);
        for (uint32_t i = 0; i < n; ++i) {
            V3 e{r[i], r[i], r[i]};
            s->mn.push_back(c[i] - e);
            s->mx.push_back(c[i] + e);
        }
        return done(s, fillet);
    });
}

OBS_EXPORT void* ImplicitGeometry_Capsules(const LineSegment* seg, const float* r0, const float* r1, uint32_t n,
                                           const uint32_t* groups, void* fillet) {
    OBS_GUARD(nullptr, {
        if (!seg || !r0 || !r1 || n == 0) return nullptr;
        auto s = std::make_shared<Capsules>();
        for (uint32_t i = 0; i < n; ++i) {
            s->caps.push_back({seg[i].start, seg[i].end, r0[i], r1[i]});
            V3 e0{r0[i], r0[i], r0[i]}, e1{r1[i], r1[i], r1[i]};
            s->mn.push_back(vmin(seg[i].start - e0, seg[i].end - e1));
            s->mx.push_back(vmax(seg[i].start + e0, seg[i].end + e1));
        }
        if (groups) s->group.assign(groups, groups + n);
        return done(s, fillet);
    });
}

OBS_EXPORT void* Field_Instances(void* base, V3 lo, V3 hi, const Mat4* t, uint32_t n, void* fillet) {
    OBS_GUARD(nullptr, {
        if (!node(base) || !t || n == 0) return nullptr;
        auto s = std::make_shared<Instances>();
        s->base = *node(base);
        s->lo = vmin(lo, hi);
        s->hi = vmax(lo, hi);
        for (uint32_t i = 0; i < n; ++i) {
            Mat4 inv;
            if (!invert(t[i], inv)) return nullptr;
            s->inv.push_back(inv);
            s->scale.push_back(minScale(t[i]));
            V3 a = t[i].apply(s->lo), b = a;
            for (int j = 1; j < 8; ++j) {
                V3 q = t[i].apply({j & 1 ? s->hi.x : s->lo.x, j & 2 ? s->hi.y : s->lo.y, j & 4 ? s->hi.z : s->lo.z});
                a = vmin(a, q);
                b = vmax(b, q);
            }
            s->mn.push_back(a);
            s->mx.push_back(b);
        }
        return done(s, fillet);
    });
}

OBS_EXPORT void* Field_MorphCells(void* base, V3 refMin, V3 refMax, const float* cages, uint32_t n, void* fillet) {
    OBS_GUARD(nullptr, {
        if (!node(base) || !cages || n == 0) return nullptr;
        auto s = std::make_shared<MorphCells>();
        s->base = *node(base);
        s->lo = vmin(refMin, refMax);
        s->size = vmax(refMin, refMax) - s->lo;
        if (!(s->size.x > 0 && s->size.y > 0 && s->size.z > 0)) return nullptr;
        for (uint32_t i = 0; i < n; ++i) {
            std::array<V3, 8> c;
            for (int j = 0; j < 8; ++j) c[j] = {cages[24 * i + 3 * j], cages[24 * i + 3 * j + 1], cages[24 * i + 3 * j + 2]};
            V3 e{0, 0, 0}, a = c[0], b = c[0];
            for (int j = 0; j < 8; ++j) {
                a = vmin(a, c[j]);
                b = vmax(b, c[j]);
                if (!(j & 1)) e.x += length(c[j + 1] - c[j]) / 4;
                if (!(j & 2)) e.y += length(c[j + 2] - c[j]) / 4;
                if (!(j & 4)) e.z += length(c[j + 4] - c[j]) / 4;
            }
            s->cage.push_back(c);
            s->edge.push_back(e);
            s->scale.push_back(std::min(e.x / s->size.x, std::min(e.y / s->size.y, e.z / s->size.z)));
            s->mn.push_back(a);
            s->mx.push_back(b);
        }
        return done(s, fillet);
    });
}
