// ObsariaRuntime: ScalarVolume exports (Volume.cs): creation, queries, booleans, arithmetic, level-set filters.
// Sign convention: negative inside. Every export is NULL-safe and returns NULL/0/false on failure.
#include "volume.h"
#include "vector_volume.h"

#include <openvdb/math/Stencils.h>
#include <openvdb/tools/Composite.h>
#include <openvdb/tools/FastSweeping.h>
#include <openvdb/tools/Filter.h>
#include <openvdb/tools/GridOperators.h>
#include <openvdb/tools/GridTransformer.h>
#include <openvdb/tools/Interpolation.h>
#include <openvdb/tools/LevelSetAdvect.h>
#include <openvdb/tools/LevelSetFilter.h>
#include <openvdb/tools/LevelSetRebuild.h>
#include <openvdb/tools/Morphology.h>
#include <openvdb/tools/ParticlesToLevelSet.h>
#include <openvdb/tools/Prune.h>
#include <openvdb/tools/SignedFloodFill.h>
#include <openvdb/tools/ValueTransformer.h>

#include <tbb/blocked_range.h>
#include <tbb/enumerable_thread_specific.h>
#include <tbb/parallel_for.h>

#include <mutex>

using namespace openvdb;
using obs::grid;
using obs::wrapGrid;

namespace obs {

void initVdb() {
    static std::once_flag once;
    std::call_once(once, [] { openvdb::initialize(); });
}

FloatGrid::Ptr resampleOnto(const FloatGrid& a, const FloatGrid& b) {
    if (a.constTransform() == b.constTransform()) return b.deepCopy();
    const bool ls = b.getGridClass() == GRID_LEVEL_SET;
    // A level set keeps its band width in voxels.
    float bg = ls ? b.background() / float(b.voxelSize()[0]) * float(a.voxelSize()[0]) : b.background();
    FloatGrid::Ptr out = FloatGrid::create(bg);
    out->setTransform(a.constTransform().copy());
    out->setGridClass(b.getGridClass());
    tools::resampleToMatch<tools::BoxSampler>(b, *out);
    return out;
}

}  // namespace obs

namespace {

using GridP = FloatGrid::Ptr;

// A level set stays one only while its background (outside value) is positive.
void keepClass(FloatGrid& g, GridClass c) {
    g.setGridClass(c == GRID_LEVEL_SET && !(g.background() > 0.0f) ? GRID_UNKNOWN : c);
}

// f(v) over every stored value, tiles and background included.
template <typename F> GridP mapValues(const FloatGrid& in, F f) {
    GridP g = in.deepCopy();
    tools::foreach(g->beginValueAll(), [&](const FloatGrid::ValueAllIter& it) { it.setValue(f(*it)); });
    g->tree().root().setBackground(f(in.background()), false);
    keepClass(*g, in.getGridClass());
    return g;
}

// f(a, b) per voxel with b resampled onto a's grid; active where either is active.
template <typename F> GridP combine(const FloatGrid& a, const FloatGrid& b, F f) {
    GridP r = a.deepCopy(), bb = obs::resampleOnto(a, b);
    auto op = [&](CombineArgs<float>& args) { args.setResult(f(args.a(), args.b())); };
    r->tree().combineExtended(bb->tree(), op, false);
    keepClass(*r, a.getGridClass());
    return r;
}

using Filter = tools::LevelSetFilter<FloatGrid, FloatGrid>;

// The mask applies only when given with a non-empty range (min < max).
const FloatGrid* useMask(Filter& f, void* mask, float mmin, float mmax, int32_t inv) {
    const FloatGrid* m = grid(mask);
    if (!m || !(mmin < mmax)) return nullptr;
    f.setMaskRange(mmin, mmax);
    f.invertMask(inv != 0);
    return m;
}

// Runs op(filter, mask) on a copy of the level set.
template <typename Op> void* filtered(void* v, void* mask, float mmin, float mmax, int32_t inv, Op op) {
    const FloatGrid* g = grid(v);
    if (!g) return nullptr;
    GridP r = g->deepCopy();
    Filter f(*r);
    op(f, useMask(f, mask, mmin, mmax, inv));
    return wrapGrid(r);
}

int kernelWidth(float radius) { return std::isfinite(radius) ? int(std::lround(std::max(0.0f, radius))) : 0; }

// Spheres for ParticlesToLevelSet.
struct Spheres {
    using PosType = Vec3R;
    const obs::V3* p; const float* r; size_t n;
    size_t size() const { return n; }
    void getPos(size_t i, Vec3R& xyz) const { xyz = Vec3R(p[i].x, p[i].y, p[i].z); }
    void getPosRad(size_t i, Vec3R& xyz, Real& rad) const { getPos(i, xyz); rad = r[i]; }
};

}  // namespace

OBS_EXPORT void* ScalarVolume_Create() {
    OBS_GUARD(nullptr, obs::initVdb(); return wrapGrid(FloatGrid::create(0.0f)););
}

OBS_EXPORT void ScalarVolume_Destroy(void* v) { delete static_cast<obs::ScalarVolumeH*>(v); }

OBS_EXPORT void* ScalarVolume_Copy(void* v) {
    OBS_GUARD(nullptr, const FloatGrid* g = grid(v); return g ? wrapGrid(g->deepCopy()) : nullptr;);
}

OBS_EXPORT void* ScalarVolume_CreateFromField(void* field, float vs, const obs::Region* region, float bw) {
    OBS_GUARD(nullptr, {
        const obs::NodeP* np = obs::node(field);
        if (!np || !*np || !region || !(vs > 0) || !(bw > 0)) return nullptr;
        obs::initVdb();
        const obs::Node& n = **np;
        const float band = bw * vs;
        const Coord lo(int(std::ceil(region->min.x / vs)), int(std::ceil(region->min.y / vs)), int(std::ceil(region->min.z / vs)));
        const Coord hi(int(std::floor(region->max.x / vs)), int(std::floor(region->max.y / vs)), int(std::floor(region->max.z / vs)));
        GridP g = createLevelSet<FloatGrid>(vs, bw);
        if (lo.x() > hi.x() || lo.y() > hi.y() || lo.z() > hi.z()) return wrapGrid(g);
        // The region clips the field like a box, sampled one voxel past its faces, so a cut closes on them
        // and the volume keeps to the box whatever the bandwidth.
        const int pad = 1;
        // Each thread fills a tree of its own; the trees hold disjoint voxels and are merged at the end.
        tbb::enumerable_thread_specific<FloatTree> trees([&] { return FloatTree(band); });
        tbb::parallel_for(tbb::blocked_range<int>(lo.x() - pad, hi.x() + pad + 1), [&](const tbb::blocked_range<int>& r) {
            FloatTree& t = trees.local();
            tree::ValueAccessor<FloatTree> acc(t);
            for (int i = r.begin(); i < r.end(); ++i)
                for (int j = lo.y() - pad; j <= hi.y() + pad; ++j)
                    for (int k = lo.z() - pad; k <= hi.z() + pad; ++k) {
                        obs::V3 p{i * vs, j * vs, k * vs};
                        float d = std::max(n.eval(p), obs::sdBox(p, region->min, region->max));
                        if (std::fabs(d) < band) acc.setValueOn(Coord(i, j, k), d);
                    }
        });
        for (FloatTree& t : trees) g->tree().merge(t, MERGE_ACTIVE_STATES);
        tools::signedFloodFill(g->tree());
        tools::prune(g->tree());
        return wrapGrid(g);
    });
}

OBS_EXPORT void* ScalarVolume_CreateFromRawGrid(const float* data, int32_t nx, int32_t ny, int32_t nz,
                                                const double* mn, const double* mx, float bg) {
    OBS_GUARD(nullptr, {
        if (!data || !mn || !mx || nx < 1 || ny < 1 || nz < 1) return nullptr;
        obs::initVdb();
        // Samples lie on both end planes, x fastest: spacing (max - min) / (n - 1) per axis.
        auto step = [&](int a, int n) { return n > 1 ? (mx[a] - mn[a]) / (n - 1) : 1.0; };
        math::Mat4d m = math::Mat4d::identity();
        m.setToScale(Vec3d(step(0, nx), step(1, ny), step(2, nz)));
        m.setTranslation(Vec3d(mn[0], mn[1], mn[2]));
        GridP g = FloatGrid::create(bg);
        g->setTransform(math::Transform::createLinearTransform(m));
        FloatGrid::Accessor acc = g->getAccessor();
        for (int k = 0; k < nz; ++k)
            for (int j = 0; j < ny; ++j)
                for (int i = 0; i < nx; ++i) {
                    float v = data[i + size_t(nx) * (j + size_t(ny) * k)];
                    if (v != bg) acc.setValueOn(Coord(i, j, k), v);
                }
        return wrapGrid(g);
    });
}

OBS_EXPORT void* ScalarVolume_RasteriseFromPoints(const obs::V3* pts, const float* radii, uint32_t n, float vs, float bw) {
    OBS_GUARD(nullptr, {
        if ((n && (!pts || !radii)) || !(vs > 0) || !(bw > 0)) return nullptr;
        obs::initVdb();
        GridP g = createLevelSet<FloatGrid>(vs, bw);
        tools::ParticlesToLevelSet<FloatGrid> raster(*g);
        raster.setRmin(0.5);  // keep spheres down to half a voxel
        raster.rasterizeSpheres(Spheres{pts, radii, n});
        raster.finalize(true);
        return wrapGrid(g);
    });
}

OBS_EXPORT void* ScalarVolume_RebuildLevelSet(void* v, float bw) {
    OBS_GUARD(nullptr, {
        const FloatGrid* g = grid(v);
        if (!g || !(bw > 0)) return nullptr;
        return wrapGrid(tools::levelSetRebuild(*g, 0.0f, bw));
    });
}

OBS_EXPORT void* ScalarVolume_Transform(void* v, const obs::Mat4* m) {
    OBS_GUARD(nullptr, {
        const FloatGrid* g = grid(v);
        if (!g || !m) return nullptr;
        // Rhino's column-vector matrix, transposed for OpenVDB's row vectors, applied after the grid's own map.
        math::Mat4d vdb;
        for (int i = 0; i < 4; ++i)
            for (int j = 0; j < 4; ++j) vdb(j, i) = m->m[i][j];
        GridP src = g->deepCopy();
        math::Transform::Ptr xf = g->constTransform().copy();
        xf->postMult(vdb);
        src->setTransform(xf);
        GridP out = FloatGrid::create(g->background());
        out->setTransform(g->constTransform().copy());
        out->setGridClass(g->getGridClass());
        tools::resampleToMatch<tools::BoxSampler>(*src, *out);
        return wrapGrid(out);
    });
}

OBS_EXPORT bool ScalarVolume_GetActiveBounds(void* v, float* mn, float* mx) {
    OBS_GUARD(false, {
        const FloatGrid* g = grid(v);
        if (!g || !mn || !mx) return false;
        CoordBBox b = g->evalActiveVoxelBoundingBox();
        if (b.empty()) return false;
        Vec3d a = g->indexToWorld(b.min()), c = g->indexToWorld(b.max());
        for (int i = 0; i < 3; ++i) { mn[i] = float(std::min(a[i], c[i])); mx[i] = float(std::max(a[i], c[i])); }
        return true;
    });
}

OBS_EXPORT uint32_t ScalarVolume_GetActiveVoxelCount(void* v) {
    OBS_GUARD(UINT32_MAX, const FloatGrid* g = grid(v); return g ? uint32_t(g->activeVoxelCount()) : UINT32_MAX;);
}

OBS_EXPORT void ScalarVolume_GetActiveVoxelCoords(void* v, float* out) {
    OBS_GUARD(, {
        const FloatGrid* g = grid(v);
        if (!g || !out) return;
        // Exactly activeVoxelCount() centres: active tiles are expanded voxel by voxel.
        const size_t cap = size_t(uint32_t(g->activeVoxelCount()));
        size_t n = 0;
        for (auto it = g->cbeginValueOn(); it && n < cap; ++it) {
            CoordBBox b;
            it.getBoundingBox(b);
            for (auto c = b.begin(); c && n < cap; ++c, ++n) {
                Vec3d p = g->indexToWorld(*c);
                out[3 * n] = float(p.x()); out[3 * n + 1] = float(p.y()); out[3 * n + 2] = float(p.z());
            }
        }
    });
}

OBS_EXPORT float ScalarVolume_GetVoxelSize(void* v) {
    OBS_GUARD(0.0f, const FloatGrid* g = grid(v); return g ? float(g->voxelSize()[0]) : 0.0f;);
}

OBS_EXPORT void* ScalarVolume_Union(void* a, void* b) {
    OBS_GUARD(nullptr, {
        if (!grid(a) || !grid(b)) return nullptr;
        return wrapGrid(tools::csgUnionCopy(*grid(a), *obs::resampleOnto(*grid(a), *grid(b))));
    });
}

OBS_EXPORT void* ScalarVolume_Difference(void* a, void* b) {
    OBS_GUARD(nullptr, {
        if (!grid(a) || !grid(b)) return nullptr;
        return wrapGrid(tools::csgDifferenceCopy(*grid(a), *obs::resampleOnto(*grid(a), *grid(b))));
    });
}

OBS_EXPORT void* ScalarVolume_Intersection(void* a, void* b) {
    OBS_GUARD(nullptr, {
        if (!grid(a) || !grid(b)) return nullptr;
        return wrapGrid(tools::csgIntersectionCopy(*grid(a), *obs::resampleOnto(*grid(a), *grid(b))));
    });
}

OBS_EXPORT void ScalarVolume_UnionInPlace(void* a, void* b) {
    // csgUnion empties its second grid, and B belongs upstream: union with a copy.
    OBS_GUARD(, {
        if (!grid(a) || !grid(b)) return;
        GridP bb = obs::resampleOnto(*grid(a), *grid(b));
        tools::csgUnion(*grid(a), *bb);
    });
}

OBS_EXPORT void* ScalarVolume_Offset(void* v, float d, void* mask, float mmin, float mmax, int32_t inv) {
    // Positive d grows the surface (OpenVDB's offset shrinks for positive values).
    OBS_GUARD(nullptr, return filtered(v, mask, mmin, mmax, inv, [&](Filter& f, const FloatGrid* m) { f.offset(-d, m); }););
}

OBS_EXPORT void* ScalarVolume_MeanFilter(void* v, float radius, void* mask, float mmin, float mmax, int32_t inv) {
    OBS_GUARD(nullptr, return filtered(v, mask, mmin, mmax, inv, [&](Filter& f, const FloatGrid* m) {
        if (int w = kernelWidth(radius)) f.mean(w, m);
    }););
}

OBS_EXPORT void* ScalarVolume_GaussianFilter(void* v, float radius, void* mask, float mmin, float mmax, int32_t inv) {
    OBS_GUARD(nullptr, return filtered(v, mask, mmin, mmax, inv, [&](Filter& f, const FloatGrid* m) {
        if (int w = kernelWidth(radius)) f.gaussian(w, m);
    }););
}

OBS_EXPORT void* ScalarVolume_MedianFilter(void* v, float radius, void* mask, float mmin, float mmax, int32_t inv) {
    OBS_GUARD(nullptr, return filtered(v, mask, mmin, mmax, inv, [&](Filter& f, const FloatGrid* m) {
        if (int w = kernelWidth(radius)) f.median(w, m);
    }););
}

OBS_EXPORT void* ScalarVolume_Laplacian(void* v, uint32_t it, void* mask, float mmin, float mmax, int32_t inv) {
    OBS_GUARD(nullptr, return filtered(v, mask, mmin, mmax, inv, [&](Filter& f, const FloatGrid* m) {
        for (uint32_t i = 0; i < it; ++i) f.laplacian(m);
    }););
}

OBS_EXPORT void* ScalarVolume_MeanCurvature(void* v, uint32_t it, void* mask, float mmin, float mmax, int32_t inv) {
    OBS_GUARD(nullptr, return filtered(v, mask, mmin, mmax, inv, [&](Filter& f, const FloatGrid* m) {
        for (uint32_t i = 0; i < it; ++i) f.meanCurvature(m);
    }););
}

// Grows (sign -1) or shrinks (+1) by one voxel per iteration: a level set is offset, other grids change topology.
static void* growShrink(void* v, uint32_t it, int sign) {
    const FloatGrid* g = grid(v);
    if (!g) return nullptr;
    GridP r = g->deepCopy();
    if (it == 0) return wrapGrid(r);
    if (r->getGridClass() == GRID_LEVEL_SET) {
        Filter f(*r);
        f.offset(float(sign * double(it) * r->voxelSize()[0]));
    } else if (sign < 0) {
        tools::dilateActiveValues(r->tree(), int(it), tools::NN_FACE, tools::IGNORE_TILES);
    } else {
        tools::erodeActiveValues(r->tree(), int(it), tools::NN_FACE, tools::IGNORE_TILES);
    }
    return wrapGrid(r);
}

OBS_EXPORT void* ScalarVolume_Dilate(void* v, uint32_t it) { OBS_GUARD(nullptr, return growShrink(v, it, -1);); }
OBS_EXPORT void* ScalarVolume_Erode(void* v, uint32_t it) { OBS_GUARD(nullptr, return growShrink(v, it, 1);); }

OBS_EXPORT void* ScalarVolume_Fillet(void* v, uint32_t it, void* mask, float mmin, float mmax, int32_t inv) {
    // OpenVDB 10 has no fillet filter. Each pass lowers phi to the 3x3x3 mean where the mean is lower, which
    // happens only across concave edges (the surface moves out there), then renormalises.
    OBS_GUARD(nullptr, {
        const FloatGrid* g = grid(v);
        if (!g) return nullptr;
        if (g->getGridClass() != GRID_LEVEL_SET) return nullptr;
        GridP r = g->deepCopy();
        const FloatGrid* m = grid(mask);
        if (!(mmin < mmax)) m = nullptr;
        for (uint32_t pass = 0; pass < it; ++pass) {
            GridP mean = r->deepCopy();
            tools::Filter<FloatGrid>(*mean).mean(1, 1);
            tree::LeafManager<FloatTree> leaves(r->tree());
            leaves.foreach([&](FloatTree::LeafNodeType& leaf, size_t) {
                tree::ValueAccessor<const FloatTree> acc(mean->constTree());
                std::unique_ptr<tools::AlphaMask<FloatGrid, FloatGrid>> a;
                if (m) a.reset(new tools::AlphaMask<FloatGrid, FloatGrid>(*r, *m, mmin, mmax, inv != 0));
                for (auto vit = leaf.beginValueOn(); vit; ++vit) {
                    float phi = *vit, low = std::min(phi, acc.getValue(vit.getCoord()));
                    float w = 1.0f, b;
                    if (a) (*a)(vit.getCoord(), w, b);
                    vit.setValue(phi + w * (low - phi));
                }
            });
            tools::LevelSetTracker<FloatGrid> tracker(*r);
            tracker.normalize();
        }
        return wrapGrid(r);
    });
}

OBS_EXPORT void* ScalarVolume_SolveEikonalEquation(void* v, float iso, uint32_t it, bool isSDF, bool dense) {
    OBS_GUARD(nullptr, {
        const FloatGrid* g = grid(v);
        if (!g) return nullptr;
        const int n = int(std::min<uint32_t>(it, INT32_MAX));
        GridP r = isSDF ? tools::sdfToSdf(*g, iso, n) : tools::fogToSdf(*g, iso, n);
        if (dense && r) {
            // A true distance at every voxel of the active bounding box.
            MaskGrid mask(false);
            mask.setTransform(r->constTransform().copy());
            mask.tree().fill(g->evalActiveVoxelBoundingBox(), true, true);
            r = tools::maskSdf(*r, mask, false, std::max(n, 1));
        }
        return wrapGrid(r);
    });
}

OBS_EXPORT void* ScalarVolume_Add(void* a, void* b) {
    OBS_GUARD(nullptr, return grid(a) && grid(b) ? wrapGrid(combine(*grid(a), *grid(b), [](float x, float y) { return x + y; })) : nullptr;);
}

OBS_EXPORT void* ScalarVolume_Multiply(void* a, void* b) {
    OBS_GUARD(nullptr, return grid(a) && grid(b) ? wrapGrid(combine(*grid(a), *grid(b), [](float x, float y) { return x * y; })) : nullptr;);
}

OBS_EXPORT void* ScalarVolume_Subtract(void* a, void* b, int32_t rev) {
    OBS_GUARD(nullptr, return grid(a) && grid(b) ? wrapGrid(combine(*grid(a), *grid(b), [rev](float x, float y) { return rev ? y - x : x - y; })) : nullptr;);
}

static float safeDiv(float n, float d) { return d == 0.0f ? 0.0f : n / d; }  // x / 0 -> 0 (ScalarVolume_Divide.cs)

OBS_EXPORT void* ScalarVolume_Divide(void* a, void* b, int32_t rev) {
    OBS_GUARD(nullptr, return grid(a) && grid(b) ? wrapGrid(combine(*grid(a), *grid(b), [rev](float x, float y) { return rev ? safeDiv(y, x) : safeDiv(x, y); })) : nullptr;);
}

OBS_EXPORT void* ScalarVolume_AddConstant(void* v, float c) {
    OBS_GUARD(nullptr, return grid(v) ? wrapGrid(mapValues(*grid(v), [c](float x) { return x + c; })) : nullptr;);
}

OBS_EXPORT void* ScalarVolume_MultiplyConstant(void* v, float c) {
    OBS_GUARD(nullptr, return grid(v) ? wrapGrid(mapValues(*grid(v), [c](float x) { return x * c; })) : nullptr;);
}

OBS_EXPORT void* ScalarVolume_SubtractConstant(void* v, float c, int32_t rev) {
    OBS_GUARD(nullptr, return grid(v) ? wrapGrid(mapValues(*grid(v), [c, rev](float x) { return rev ? c - x : x - c; })) : nullptr;);
}

OBS_EXPORT void* ScalarVolume_DivideConstant(void* v, float c, int32_t rev) {
    OBS_GUARD(nullptr, return grid(v) ? wrapGrid(mapValues(*grid(v), [c, rev](float x) { return rev ? safeDiv(c, x) : safeDiv(x, c); })) : nullptr;);
}

OBS_EXPORT void* ScalarVolume_Negate(void* v) {
    OBS_GUARD(nullptr, return grid(v) ? wrapGrid(mapValues(*grid(v), [](float x) { return -x; })) : nullptr;);
}

OBS_EXPORT void* ScalarVolume_Abs(void* v) {
    OBS_GUARD(nullptr, return grid(v) ? wrapGrid(mapValues(*grid(v), [](float x) { return std::fabs(x); })) : nullptr;);
}

OBS_EXPORT void* ScalarVolume_Resample(void* v, float vs) {
    OBS_GUARD(nullptr, {
        const FloatGrid* g = grid(v);
        if (!g || !(vs > 0)) return nullptr;
        FloatGrid target(0.0f);
        target.setTransform(math::Transform::createLinearTransform(vs));
        return wrapGrid(obs::resampleOnto(target, *g));
    });
}

OBS_EXPORT void ScalarVolume_SampleAtPointsMasked(void* v, const obs::V3* pts, uint32_t n, float* vals, int32_t* active) {
    OBS_GUARD(, {
        const FloatGrid* g = grid(v);
        if (!g || !pts || !vals || !active) return;
        tbb::parallel_for(tbb::blocked_range<uint32_t>(0, n), [&](const tbb::blocked_range<uint32_t>& r) {
            FloatGrid::ConstAccessor acc = g->getConstAccessor();
            tools::GridSampler<FloatGrid::ConstAccessor, tools::BoxSampler> s(acc, g->constTransform());
            for (uint32_t i = r.begin(); i < r.end(); ++i) {
                Vec3d p(pts[i].x, pts[i].y, pts[i].z);
                vals[i] = s.wsSample(p);
                active[i] = acc.isValueOn(g->constTransform().worldToIndexCellCentered(p)) ? 1 : 0;
            }
        });
    });
}

OBS_EXPORT void* ScalarVolume_MeanCurvatureField(void* v) {
    OBS_GUARD(nullptr, {
        const FloatGrid* g = grid(v);
        if (!g) return nullptr;
        GridP r = tools::meanCurvature(*g);
        r->setGridClass(GRID_UNKNOWN);
        return wrapGrid(r);
    });
}

OBS_EXPORT void* ScalarVolume_AdvectLevelSet(void* v, void* velocity, float t) {
    OBS_GUARD(nullptr, {
        const FloatGrid* g = grid(v);
        const Vec3SGrid* vel = obs::vgrid(velocity);
        if (!g || !vel) return nullptr;
        GridP r = g->deepCopy();
        using Field = tools::DiscreteField<Vec3SGrid>;
        Field field(*vel);
        tools::LevelSetAdvection<FloatGrid, Field> advect(*r, field);
        advect.advect(0.0, t);
        return wrapGrid(r);
    });
}
