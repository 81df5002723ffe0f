// ObsariaRuntime: surface remeshing (Mesh_RemeshSharp.cs, Mesh_RemeshSmooth.cs).
// The two remeshers the plug-in names, Mmg (MMGS) and Geogram, are not served here, so both exports hand on to
// Debian's CGAL 5.5 (Polygon_mesh_processing: isotropic_remeshing, tangential_relaxation, detect_sharp_edges).
// CGAL 5.5 remeshes to one uniform target edge length L (edges end up near [4/5 L, 4/3 L]); the options map so:
//   Mesh_RemeshMMGS
//     hausd          -> L = sqrt(8 R hausd), the chord of a sphere of radius R (half the box diagonal) that strays
//                       hausd from it; no curvature-graded sizes (CGAL 5.5 has no sizing field)
//     hmin, hmax     -> L clamped to [2 hmin, 0.75 hmax] (each when > 0), so the edges (about 0.5 L to 4/3 L after
//                       smoothing) stay inside them; their middle when that range is empty
//     ridge_angle, detect_ridges -> detect_sharp_edges(ridge_angle) marks ridges as constrained edges (split, never
//                       flipped or moved off), their ends and corners as constrained vertices
//     no_insert      -> no remeshing at all, only tangential_relaxation (vertices moved, none added or removed)
//     hgrad          -> no counterpart (gradation needs graded sizes)
//     verbosity      -> no counterpart (CGAL prints nothing)
//   Mesh_RemeshGeogram
//     nPts           -> L = sqrt(2 A / (sqrt(3) nPts)) (equilateral triangles, twice as many faces as vertices),
//                       rescaled once by the vertex count the first pass gives
//     lloyd          -> that many tangential_relaxation passes (a Lloyd-like smoothing)
//     newton         -> no counterpart (CVT Newton optimisation)
//     aniso, the fifth argument (the component's normal-smoothing passes for anisotropy, named LpCVT iterations
//                       in Mesh.cs) -> no counterpart (CGAL 5.5 remeshing is isotropic only)
#include "runtime.h"

#include <CGAL/Exact_predicates_inexact_constructions_kernel.h>
#include <CGAL/Polygon_mesh_processing/bbox.h>
#include <CGAL/Polygon_mesh_processing/detect_features.h>
#include <CGAL/Polygon_mesh_processing/measure.h>
#include <CGAL/Polygon_mesh_processing/orient_polygon_soup.h>
#include <CGAL/Polygon_mesh_processing/polygon_soup_to_polygon_mesh.h>
#include <CGAL/Polygon_mesh_processing/remesh.h>
#include <CGAL/Polygon_mesh_processing/repair_polygon_soup.h>
#include <CGAL/Polygon_mesh_processing/tangential_relaxation.h>
#include <CGAL/Surface_mesh.h>

#include <stdexcept>
#include <string>

namespace PMP = CGAL::Polygon_mesh_processing;
using K = CGAL::Exact_predicates_inexact_constructions_kernel;
using SM = CGAL::Surface_mesh<K::Point_3>;
using VD = SM::Vertex_index;
using ED = SM::Edge_index;

namespace {

thread_local std::string lastError;

SM toSurfaceMesh(const obs::MeshData& m) {
    std::vector<K::Point_3> pts;
    for (const obs::V3& v : m.vertices) pts.emplace_back(v.x, v.y, v.z);
    std::vector<std::vector<std::size_t>> polys;
    auto add = [&](std::initializer_list<int32_t> f) {
        std::vector<std::size_t> p;
        for (int32_t i : f) {
            if (i < 0 || size_t(i) >= pts.size()) throw std::runtime_error("a face refers to a missing vertex");
            p.push_back(size_t(i));
        }
        polys.push_back(p);
    };
    for (auto& t : m.tris) add({t[0], t[1], t[2]});
    for (auto& q : m.quads) { add({q[0], q[1], q[2]}); add({q[0], q[2], q[3]}); }
    PMP::repair_polygon_soup(pts, polys);
    if (polys.empty()) throw std::runtime_error("the mesh has no triangles");
    PMP::orient_polygon_soup(pts, polys);
    SM sm;
    PMP::polygon_soup_to_polygon_mesh(pts, polys, sm);
    if (sm.number_of_faces() == 0) throw std::runtime_error("the mesh could not be made into a surface");
    return sm;
}

void* toMeshData(SM& sm) {
    sm.collect_garbage();
    auto* out = new obs::MeshData();
    for (VD v : sm.vertices()) {
        const K::Point_3& p = sm.point(v);
        out->vertices.push_back({float(p.x()), float(p.y()), float(p.z())});
    }
    for (auto f : sm.faces()) {
        std::array<int32_t, 3> t{};
        int i = 0;
        for (VD v : CGAL::vertices_around_face(sm.halfedge(f), sm)) if (i < 3) t[i++] = int32_t(v.idx());
        out->tris.push_back(t);
    }
    return out;
}

struct Constraints {
    SM::Property_map<ED, bool> edges;
    SM::Property_map<VD, bool> vertices;
};

// Ridges (dihedral angle above angleDeg) as constrained edges; their ends and corners as constrained vertices.
Constraints constraints(SM& sm, bool detect, double angleDeg) {
    Constraints c{sm.add_property_map<ED, bool>("e:ridge", false).first,
                  sm.add_property_map<VD, bool>("v:corner", false).first};
    if (!detect) return c;
    PMP::detect_sharp_edges(sm, angleDeg, c.edges);
    for (VD v : sm.vertices()) {
        int n = 0;
        for (auto h : CGAL::halfedges_around_target(v, sm)) n += c.edges[sm.edge(h)] ? 1 : 0;
        c.vertices[v] = n == 1 || n > 2;
    }
    return c;
}

void remesh(SM& sm, double L, Constraints& c, unsigned iterations) {
    PMP::isotropic_remeshing(sm.faces(), L, sm,
                             CGAL::parameters::number_of_iterations(iterations)
                                 .edge_is_constrained_map(c.edges)
                                 .vertex_is_constrained_map(c.vertices)
                                 .protect_constraints(false));
}

void relax(SM& sm, Constraints& c, unsigned iterations) {
    if (iterations == 0) return;
    PMP::tangential_relaxation(sm.vertices(), sm,
                               CGAL::parameters::number_of_iterations(iterations)
                                   .edge_is_constrained_map(c.edges)
                                   .vertex_is_constrained_map(c.vertices));
}

template <class F>
void* guarded(void* h, F f) {
    lastError.clear();
    try {
        if (!h) throw std::runtime_error("no input mesh");
        return f(*static_cast<const obs::MeshData*>(h));
    } catch (const std::exception& e) {
        lastError = e.what();
    } catch (...) {
        lastError = "the remesher failed";
    }
    return nullptr;
}

}  // namespace

OBS_EXPORT const char* Mesh_GetLastRemeshError() { return lastError.empty() ? nullptr : lastError.c_str(); }

OBS_EXPORT void* Mesh_RemeshMMGS(void* mesh, const obs::MmgsOptions* o) {
    return guarded(mesh, [&](const obs::MeshData& m) -> void* {
        if (!o) throw std::runtime_error("no options");
        SM sm = toSurfaceMesh(m);
        Constraints c = constraints(sm, o->detect_ridges, o->ridge_angle);
        if (o->no_insert) {
            relax(sm, c, 3);
            return toMeshData(sm);
        }
        CGAL::Bbox_3 b = PMP::bbox(sm);
        double R = 0.5 * std::sqrt(CGAL::square(b.xmax() - b.xmin()) + CGAL::square(b.ymax() - b.ymin()) +
                                   CGAL::square(b.zmax() - b.zmin()));
        double L = o->hausd > 0 ? std::sqrt(8 * R * o->hausd) : 0.05 * R;
        if (o->hmax > 0) L = std::min(L, 0.75 * o->hmax);
        if (o->hmin > 0) L = std::max(L, 2 * o->hmin);
        if (o->hmin > 0 && o->hmax > 0 && 2 * o->hmin > 0.75 * o->hmax) L = 0.5 * (o->hmin + o->hmax);
        if (!(L > 0)) throw std::runtime_error("the mesh has no extent");
        remesh(sm, L, c, 5);
        return toMeshData(sm);
    });
}

OBS_EXPORT void* Mesh_RemeshGeogram(void* mesh, uint32_t nPts, int32_t lloyd, int32_t newton, double aniso, int32_t lpcvt) {
    (void)newton; (void)aniso; (void)lpcvt;
    return guarded(mesh, [&](const obs::MeshData& m) -> void* {
        if (nPts < 3) throw std::runtime_error("the target vertex count is below 3");
        const SM input = toSurfaceMesh(m);
        double area = PMP::area(input);
        if (!(area > 0)) throw std::runtime_error("the mesh has no area");
        double L = std::sqrt(2 * area / (std::sqrt(3.0) * nPts));
        SM sm;
        for (int pass = 0; pass < 2; ++pass) {
            sm = input;
            Constraints c = constraints(sm, false, 0);
            remesh(sm, L, c, 5);
            if (pass == 0) L *= std::sqrt(double(sm.number_of_vertices()) / nPts);
            else relax(sm, c, unsigned(std::max(0, lloyd)));
        }
        return toMeshData(sm);
    });
}
