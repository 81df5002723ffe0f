// ObsariaRuntime: the Mesh handle (Mesh.cs, an obs::MeshData) and the mesh <-> scalar volume conversions.
#include "volume.h"

#include <openvdb/tools/MeshToVolume.h>
#include <openvdb/tools/VolumeToMesh.h>

#include <cstring>

using namespace openvdb;
using obs::MeshData;

static MeshData* mesh(void* h) { return static_cast<MeshData*>(h); }

OBS_EXPORT void* Mesh_Create() { OBS_GUARD(nullptr, return new MeshData();); }

OBS_EXPORT void Mesh_Destroy(void* m) { delete mesh(m); }

OBS_EXPORT void Mesh_AddVertices(void* m, const obs::V3* v, uint32_t n) {
    OBS_GUARD(, if (m && v) mesh(m)->vertices.insert(mesh(m)->vertices.end(), v, v + n););
}

OBS_EXPORT void Mesh_AddTriFaces(void* m, const std::array<int32_t, 3>* f, uint32_t n) {
    OBS_GUARD(, if (m && f) mesh(m)->tris.insert(mesh(m)->tris.end(), f, f + n););
}

OBS_EXPORT void Mesh_AddQuadFaces(void* m, const std::array<int32_t, 4>* f, uint32_t n) {
    OBS_GUARD(, if (m && f) mesh(m)->quads.insert(mesh(m)->quads.end(), f, f + n););
}

OBS_EXPORT uint32_t Mesh_GetVertexCount(void* m) { return m ? uint32_t(mesh(m)->vertices.size()) : UINT32_MAX; }
OBS_EXPORT uint32_t Mesh_GetTriFaceCount(void* m) { return m ? uint32_t(mesh(m)->tris.size()) : UINT32_MAX; }
OBS_EXPORT uint32_t Mesh_GetQuadFaceCount(void* m) { return m ? uint32_t(mesh(m)->quads.size()) : UINT32_MAX; }

OBS_EXPORT bool Mesh_GetVerticesBuffer(void* m, float* out) {
    if (!m || !out) return false;
    std::memcpy(out, mesh(m)->vertices.data(), mesh(m)->vertices.size() * sizeof(obs::V3));
    return true;
}

OBS_EXPORT bool Mesh_GetTriFacesBuffer(void* m, uint32_t* out) {
    if (!m || !out) return false;
    std::memcpy(out, mesh(m)->tris.data(), mesh(m)->tris.size() * sizeof(mesh(m)->tris[0]));
    return true;
}

OBS_EXPORT bool Mesh_GetQuadFacesBuffer(void* m, uint32_t* out) {
    if (!m || !out) return false;
    std::memcpy(out, mesh(m)->quads.data(), mesh(m)->quads.size() * sizeof(mesh(m)->quads[0]));
    return true;
}

OBS_EXPORT void* ScalarVolume_CreateFromMesh(void* m, float vs, float bw) {
    OBS_GUARD(nullptr, {
        const MeshData* d = mesh(m);
        if (!d || !(vs > 0) || !(bw > 0)) return nullptr;
        obs::initVdb();
        const int32_t nv = int32_t(d->vertices.size());
        std::vector<Vec3s> pts;
        pts.reserve(nv);
        for (const obs::V3& p : d->vertices) pts.emplace_back(p.x, p.y, p.z);
        // Faces pointing at missing vertices are dropped.
        auto ok = [nv](int32_t i) { return i >= 0 && i < nv; };
        std::vector<Vec3I> tris;
        for (const auto& t : d->tris)
            if (ok(t[0]) && ok(t[1]) && ok(t[2])) tris.emplace_back(t[0], t[1], t[2]);
        std::vector<Vec4I> quads;
        for (const auto& q : d->quads)
            if (ok(q[0]) && ok(q[1]) && ok(q[2]) && ok(q[3])) quads.emplace_back(q[0], q[1], q[2], q[3]);
        math::Transform::Ptr xf = math::Transform::createLinearTransform(vs);
        return obs::wrapGrid(tools::meshToLevelSet<FloatGrid>(*xf, pts, tris, quads, bw));
    });
}

OBS_EXPORT void* ScalarVolume_GenerateMesh(void* v, float iso, float adapt, bool relax) {
    OBS_GUARD(nullptr, {
        const FloatGrid* g = obs::grid(v);
        if (!g) return nullptr;
        std::vector<Vec3s> pts;
        std::vector<Vec3I> tris;
        std::vector<Vec4I> quads;
        tools::volumeToMesh(*g, pts, tris, quads, double(iso), double(adapt), relax);
        auto* d = new MeshData();
        d->vertices.reserve(pts.size());
        for (const Vec3s& p : pts) d->vertices.push_back({p.x(), p.y(), p.z()});
        // OpenVDB winds faces clockwise seen from outside (lower values); reversed here so normals point outward.
        for (const Vec3I& t : tris) d->tris.push_back({int32_t(t[2]), int32_t(t[1]), int32_t(t[0])});
        for (const Vec4I& q : quads) d->quads.push_back({int32_t(q[3]), int32_t(q[2]), int32_t(q[1]), int32_t(q[0])});
        return static_cast<void*>(d);
    });
}
