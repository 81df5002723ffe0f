// ObsariaRuntime: vector volumes (VectorVolume.cs) on OpenVDB Vec3s grids. Every result is a new handle; inputs are
// never changed. Magnitude, Dot and Divergence return scalar-volume handles (volume.h).
#include "vector_volume.h"
#include "volume.h"

#include <openvdb/tools/Composite.h>
#include <openvdb/tools/Filter.h>
#include <openvdb/tools/GridOperators.h>
#include <openvdb/tools/GridTransformer.h>
#include <openvdb/tools/Interpolation.h>
#include <openvdb/tree/LeafManager.h>

#include <tbb/parallel_for.h>

#include <functional>
#include <queue>

using namespace openvdb;
using obs::V3;

namespace {

Vec3SGrid::Ptr newGrid(math::Transform::Ptr xf) {
    obs::initVdb();
    auto g = Vec3SGrid::create(Vec3s(0.0f));
    g->setTransform(xf);
    return g;
}

Vec3s vec(V3 v) { return {v.x, v.y, v.z}; }

// Calls f(ijk, value) for every active voxel, tiles expanded, in one fixed order (coords and vectors agree).
template <class Grid, class F>
void forEachActiveVoxel(const Grid& g, F f) {
    for (auto it = g.cbeginValueOn(); it; ++it) {
        if (it.isVoxelValue()) { f(it.getCoord(), *it); continue; }
        CoordBBox b;
        it.getBoundingBox(b);
        for (auto c = b.begin(); c; ++c) f(*c, *it);
    }
}

// Sets every active voxel of out (tiles expanded first) to f(ijk), in parallel over leaves.
template <class Grid, class F>
void fillActive(Grid& out, F f) {
    out.tree().voxelizeActiveTiles();
    tree::LeafManager<typename Grid::TreeType> leaves(out.tree());
    tbb::parallel_for(leaves.leafRange(), [&](const typename tree::LeafManager<typename Grid::TreeType>::LeafRange& r) {
        for (auto leaf = r.begin(); leaf; ++leaf)
            for (auto it = leaf->beginValueOn(); it; ++it) it.setValue(f(it.getCoord()));
    });
}

// A per-voxel op on one grid: a copy with each active value replaced by op(value).
template <class Op>
void* mapValues(void* h, Op op) {
    const Vec3SGrid* g = obs::vgrid(h);
    if (!g) return nullptr;
    auto out = g->deepCopy();
    for (auto it = out->beginValueOn(); it; ++it) it.setValue(op(*it));
    return obs::wrapVGrid(out);
}

// B on A's transform: B itself when the transforms agree, else a trilinear resample.
Vec3SGrid::ConstPtr onto(const Vec3SGrid& a, const Vec3SGrid& b) {
    if (a.transform() == b.transform()) return b.copy();
    auto out = newGrid(a.transform().copy());
    tools::resampleToMatch<tools::BoxSampler>(b, *out);
    return out;
}

// Per-voxel binary op over the union of both active regions, B resampled onto A. Result grid type R.
template <class R, class Op>
typename R::Ptr combine(void* ha, void* hb, Op op) {
    const Vec3SGrid* a = obs::vgrid(ha);
    const Vec3SGrid* b = obs::vgrid(hb);
    if (!a || !b) return nullptr;
    auto bb = onto(*a, *b);
    auto topo = a->deepCopy();
    topo->topologyUnion(*bb);
    auto out = R::create(typename R::ValueType(0));
    out->setTransform(a->transform().copy());
    out->tree().topologyUnion(topo->tree());
    fillActive(*out, [&](const Coord& ijk) { return op(a->tree().getValue(ijk), bb->tree().getValue(ijk)); });
    return out;
}

// A small k-d tree over the sample points for the k-nearest blend.
struct KdTree {
    const V3* p;
    std::vector<uint32_t> idx;
    explicit KdTree(const V3* pts, uint32_t n) : p(pts), idx(n) {
        for (uint32_t i = 0; i < n; ++i) idx[i] = i;
        build(0, n, 0);
    }
    static float axis(V3 v, int d) { return d == 0 ? v.x : d == 1 ? v.y : v.z; }
    void build(size_t lo, size_t hi, int d) {
        if (hi - lo < 2) return;
        size_t mid = (lo + hi) / 2;
        std::nth_element(idx.begin() + lo, idx.begin() + mid, idx.begin() + hi,
                         [&](uint32_t a, uint32_t b) { return axis(p[a], d) < axis(p[b], d); });
        build(lo, mid, (d + 1) % 3);
        build(mid + 1, hi, (d + 1) % 3);
    }
    using Heap = std::priority_queue<std::pair<float, uint32_t>>;  // max-heap of (squared distance, index)
    void knn(V3 q, size_t k, Heap& h, size_t lo, size_t hi, int d) const {
        if (lo >= hi) return;
        size_t mid = (lo + hi) / 2;
        V3 m = p[idx[mid]];
        V3 e = q - m;
        float d2 = obs::dot(e, e);
        if (h.size() < k) h.push({d2, idx[mid]});
        else if (d2 < h.top().first) { h.pop(); h.push({d2, idx[mid]}); }
        float diff = axis(q, d) - axis(m, d);
        int nd = (d + 1) % 3;
        if (diff < 0) {
            knn(q, k, h, lo, mid, nd);
            if (h.size() < k || diff * diff < h.top().first) knn(q, k, h, mid + 1, hi, nd);
        } else {
            knn(q, k, h, mid + 1, hi, nd);
            if (h.size() < k || diff * diff < h.top().first) knn(q, k, h, lo, mid, nd);
        }
    }
};

}  // namespace

OBS_EXPORT void* VectorVolume_Create() {
    OBS_GUARD(nullptr, return obs::wrapVGrid(newGrid(math::Transform::createLinearTransform(1.0)));); return nullptr;
}

OBS_EXPORT void VectorVolume_Destroy(void* h) { delete static_cast<obs::VectorVolumeH*>(h); }

OBS_EXPORT void* VectorVolume_Copy(void* h) {
    OBS_GUARD(nullptr, {
        const Vec3SGrid* g = obs::vgrid(h);
        return g ? obs::wrapVGrid(g->deepCopy()) : nullptr;
    });
    return nullptr;
}

OBS_EXPORT bool VectorVolume_GetActiveBounds(void* h, float* mn, float* mx) {
    OBS_GUARD(false, {
        const Vec3SGrid* g = obs::vgrid(h);
        if (!g || !mn || !mx) return false;
        CoordBBox b = g->evalActiveVoxelBoundingBox();
        if (b.empty()) return false;
        Vec3d lo(1e300), hi(-1e300);
        for (int c = 0; c < 8; ++c) {
            Vec3d w = g->indexToWorld(Coord(c & 1 ? b.max().x() : b.min().x(), c & 2 ? b.max().y() : b.min().y(),
                                            c & 4 ? b.max().z() : b.min().z()));
            lo = minComponent(lo, w);
            hi = maxComponent(hi, w);
        }
        for (int i = 0; i < 3; ++i) { mn[i] = float(lo[i]); mx[i] = float(hi[i]); }
        return true;
    });
    return false;
}

OBS_EXPORT uint32_t VectorVolume_GetActiveVoxelCount(void* h) {
    OBS_GUARD(UINT32_MAX, {
        const Vec3SGrid* g = obs::vgrid(h);
        return g ? uint32_t(std::min<Index64>(g->activeVoxelCount(), UINT32_MAX - 1)) : UINT32_MAX;
    });
    return UINT32_MAX;
}

OBS_EXPORT void VectorVolume_GetActiveVoxelCoords(void* h, float* out) {
    OBS_GUARD(, {
        const Vec3SGrid* g = obs::vgrid(h);
        if (!g || !out) return;
        size_t i = 0, n = g->activeVoxelCount();
        forEachActiveVoxel(*g, [&](const Coord& c, const Vec3s&) {
            if (i >= n) return;
            Vec3d w = g->indexToWorld(c);
            out[3 * i] = float(w.x()); out[3 * i + 1] = float(w.y()); out[3 * i + 2] = float(w.z());
            ++i;
        });
    });
}

OBS_EXPORT void VectorVolume_GetActiveVoxelVectors(void* h, float* out) {
    OBS_GUARD(, {
        const Vec3SGrid* g = obs::vgrid(h);
        if (!g || !out) return;
        size_t i = 0, n = g->activeVoxelCount();
        forEachActiveVoxel(*g, [&](const Coord&, const Vec3s& v) {
            if (i >= n) return;
            out[3 * i] = v.x(); out[3 * i + 1] = v.y(); out[3 * i + 2] = v.z();
            ++i;
        });
    });
}

OBS_EXPORT float VectorVolume_GetVoxelSize(void* h) {
    OBS_GUARD(0.0f, {
        const Vec3SGrid* g = obs::vgrid(h);
        return g ? float(g->voxelSize()[0]) : 0.0f;
    });
    return 0.0f;
}

// Grid over the box (or the points' bounds + 2 voxels); each voxel is the inverse-square-distance blend of its
// k nearest samples (a sample on the voxel centre gives its own vector).
OBS_EXPORT void* VectorVolume_CreateFromPoints(const V3* pts, const V3* vecs, uint32_t n, float vs, V3 bmin, V3 bmax,
                                               int32_t useBox) {
    OBS_GUARD(nullptr, {
        if (!pts || !vecs || n == 0 || !(vs > 0)) return nullptr;
        if (!useBox) {
            bmin = bmax = pts[0];
            for (uint32_t i = 1; i < n; ++i) { bmin = obs::vmin(bmin, pts[i]); bmax = obs::vmax(bmax, pts[i]); }
            V3 pad{2 * vs, 2 * vs, 2 * vs};
            bmin = bmin - pad;
            bmax = bmax + pad;
        }
        auto g = newGrid(math::Transform::createLinearTransform(vs));
        const float mn[3] = {std::min(bmin.x, bmax.x), std::min(bmin.y, bmax.y), std::min(bmin.z, bmax.z)};
        const float mx[3] = {std::max(bmin.x, bmax.x), std::max(bmin.y, bmax.y), std::max(bmin.z, bmax.z)};
        Coord lo, hi;
        for (int a = 0; a < 3; ++a) {
            lo[a] = int(std::ceil(mn[a] / vs - 1e-4f));
            hi[a] = int(std::floor(mx[a] / vs + 1e-4f));
            if (hi[a] < lo[a]) lo[a] = hi[a] = int(std::lround(0.5f * (mn[a] + mx[a]) / vs));  // thinner than a voxel
        }
        g->denseFill(CoordBBox(lo, hi), Vec3s(0.0f), true);
        KdTree kd(pts, n);
        const size_t k = std::min<size_t>(n, 8);
        fillActive(*g, [&](const Coord& c) {
            V3 q{c.x() * vs, c.y() * vs, c.z() * vs};
            KdTree::Heap heap;
            kd.knn(q, k, heap, 0, n, 0);
            Vec3s sum(0.0f);
            float wsum = 0;
            while (!heap.empty()) {
                auto [d2, i] = heap.top();
                heap.pop();
                if (d2 < 1e-12f * vs * vs) return vec(vecs[i]);
                float w = 1.0f / d2;
                sum += vec(vecs[i]) * w;
                wsum += w;
            }
            return wsum > 0 ? sum / wsum : Vec3s(0.0f);
        });
        return obs::wrapVGrid(g);
    });
    return nullptr;
}

// vectors[x + nx*(y + ny*z)] sampled on both end planes: spacing (max-min)/(n-1) per axis, possibly anisotropic.
OBS_EXPORT void* VectorVolume_CreateFromRawVectors(const V3* v, int32_t nx, int32_t ny, int32_t nz, const double* mn,
                                                   const double* mx) {
    OBS_GUARD(nullptr, {
        if (!v || !mn || !mx || nx < 2 || ny < 2 || nz < 2) return nullptr;
        Vec3d step((mx[0] - mn[0]) / (nx - 1), (mx[1] - mn[1]) / (ny - 1), (mx[2] - mn[2]) / (nz - 1));
        if (!(step.x() > 0 && step.y() > 0 && step.z() > 0)) return nullptr;
        math::Transform::Ptr xf;
        double tol = 1e-6 * step.x();
        if (std::abs(step.y() - step.x()) <= tol && std::abs(step.z() - step.x()) <= tol) {
            xf = math::Transform::createLinearTransform(step.x());
            xf->postTranslate(Vec3d(mn[0], mn[1], mn[2]));
        } else {
            xf.reset(new math::Transform(math::MapBase::Ptr(new math::ScaleTranslateMap(step, Vec3d(mn[0], mn[1], mn[2])))));
        }
        auto g = newGrid(xf);
        g->denseFill(CoordBBox(Coord(0), Coord(nx - 1, ny - 1, nz - 1)), Vec3s(0.0f), true);
        fillActive(*g, [&](const Coord& c) { return vec(v[c.x() + size_t(nx) * (c.y() + size_t(ny) * c.z())]); });
        return obs::wrapVGrid(g);
    });
    return nullptr;
}

OBS_EXPORT void* VectorVolume_FromScalarGradient(void* sv) {
    OBS_GUARD(nullptr, {
        const FloatGrid* s = obs::grid(sv);
        if (!s) return nullptr;
        obs::initVdb();
        return obs::wrapVGrid(tools::gradient(*s));
    });
    return nullptr;
}

// Trilinear, zero outside the active region.
OBS_EXPORT void VectorVolume_SampleAtPoints(void* h, const V3* pts, uint32_t n, float* out) {
    OBS_GUARD(, {
        const Vec3SGrid* g = obs::vgrid(h);
        if (!out || !pts) return;
        if (!g) { std::fill(out, out + 3 * size_t(n), 0.0f); return; }
        tbb::parallel_for(tbb::blocked_range<uint32_t>(0, n), [&](const tbb::blocked_range<uint32_t>& r) {
            tools::GridSampler<Vec3SGrid::ConstAccessor, tools::BoxSampler> s(g->getConstAccessor(), g->transform());
            for (uint32_t i = r.begin(); i < r.end(); ++i) {
                Vec3s v = s.wsSample(Vec3d(pts[i].x, pts[i].y, pts[i].z));
                out[3 * i] = v.x(); out[3 * i + 1] = v.y(); out[3 * i + 2] = v.z();
            }
        });
    });
}

OBS_EXPORT void* VectorVolume_Magnitude(void* h) {
    OBS_GUARD(nullptr, {
        const Vec3SGrid* g = obs::vgrid(h);
        return g ? obs::wrapGrid(tools::magnitude(*g)) : nullptr;
    });
    return nullptr;
}

OBS_EXPORT void* VectorVolume_Divergence(void* h) {
    OBS_GUARD(nullptr, {
        const Vec3SGrid* g = obs::vgrid(h);
        return g ? obs::wrapGrid(tools::divergence(*g)) : nullptr;
    });
    return nullptr;
}

OBS_EXPORT void* VectorVolume_Curl(void* h) {
    OBS_GUARD(nullptr, {
        const Vec3SGrid* g = obs::vgrid(h);
        return g ? obs::wrapVGrid(tools::curl(*g)) : nullptr;
    });
    return nullptr;
}

OBS_EXPORT void* VectorVolume_Dot(void* a, void* b) {
    OBS_GUARD(nullptr, return obs::wrapGrid(combine<FloatGrid>(a, b, [](const Vec3s& x, const Vec3s& y) { return x.dot(y); })););
    return nullptr;
}

OBS_EXPORT void* VectorVolume_Add(void* a, void* b) {
    OBS_GUARD(nullptr, return obs::wrapVGrid(combine<Vec3SGrid>(a, b, std::plus<Vec3s>())););
    return nullptr;
}

OBS_EXPORT void* VectorVolume_Subtract(void* a, void* b) {
    OBS_GUARD(nullptr, return obs::wrapVGrid(combine<Vec3SGrid>(a, b, std::minus<Vec3s>())););
    return nullptr;
}

OBS_EXPORT void* VectorVolume_Cross(void* a, void* b) {
    OBS_GUARD(nullptr, return obs::wrapVGrid(combine<Vec3SGrid>(a, b, [](const Vec3s& x, const Vec3s& y) { return x.cross(y); })););
    return nullptr;
}

OBS_EXPORT void* VectorVolume_Unitise(void* h) {
    OBS_GUARD(nullptr, {
        const Vec3SGrid* g = obs::vgrid(h);
        return g ? obs::wrapVGrid(tools::normalize(*g)) : nullptr;
    });
    return nullptr;
}

OBS_EXPORT void* VectorVolume_Flip(void* h) {
    OBS_GUARD(nullptr, return mapValues(h, [](const Vec3s& v) { return -v; }););
    return nullptr;
}

OBS_EXPORT void* VectorVolume_Absolute(void* h) {
    OBS_GUARD(nullptr, return mapValues(h, [](const Vec3s& v) { return Vec3s(std::abs(v.x()), std::abs(v.y()), std::abs(v.z())); }););
    return nullptr;
}

namespace {
void* filtered(void* h, int32_t width, int32_t it, int32_t reunitise, bool gaussian) {
    const Vec3SGrid* g = obs::vgrid(h);
    if (!g) return nullptr;
    auto out = g->deepCopy();
    tools::Filter<Vec3SGrid> f(*out);
    if (gaussian) f.gaussian(std::max(1, width), std::max(1, it));
    else f.mean(std::max(1, width), std::max(1, it));
    return obs::wrapVGrid(reunitise ? tools::normalize(*out) : out);
}
}  // namespace

OBS_EXPORT void* VectorVolume_MeanFilter(void* h, int32_t width, int32_t it, int32_t reunitise) {
    OBS_GUARD(nullptr, return filtered(h, width, it, reunitise, false););
    return nullptr;
}

OBS_EXPORT void* VectorVolume_GaussianFilter(void* h, int32_t width, int32_t it, int32_t reunitise) {
    OBS_GUARD(nullptr, return filtered(h, width, it, reunitise, true););
    return nullptr;
}

// Each vector's direction kept, its length set to the amplitude sampled (trilinear) at the voxel centre.
OBS_EXPORT void* VectorVolume_ApplyAmplitude(void* h, void* amp) {
    OBS_GUARD(nullptr, {
        const Vec3SGrid* g = obs::vgrid(h);
        const FloatGrid* a = obs::grid(amp);
        if (!g || !a) return nullptr;
        auto out = g->deepCopy();
        fillActive(*out, [&](const Coord& c) {
            Vec3s v = g->tree().getValue(c);
            if (!v.normalize()) return Vec3s(0.0f);
            return v * tools::BoxSampler::sample(a->tree(), a->worldToIndex(g->indexToWorld(c)));
        });
        return obs::wrapVGrid(out);
    });
    return nullptr;
}
