// ObsariaRuntime: Field_FromMesh, the distance to a copy of a mesh (CGAL AABB tree): signed for a closed mesh
// (inside by ray parity, Side_of_triangle_mesh), unsigned for an open one.
#include "runtime.h"

#include <CGAL/AABB_face_graph_triangle_primitive.h>
#include <CGAL/AABB_traits.h>
#include <CGAL/AABB_tree.h>
#include <CGAL/Polygon_mesh_processing/orient_polygon_soup.h>
#include <CGAL/Polygon_mesh_processing/polygon_soup_to_polygon_mesh.h>
#include <CGAL/Polygon_mesh_processing/repair_polygon_soup.h>
#include <CGAL/Side_of_triangle_mesh.h>
#include <CGAL/Simple_cartesian.h>
#include <CGAL/Surface_mesh.h>

namespace obs {
namespace {

using K = CGAL::Simple_cartesian<double>;
using Point = K::Point_3;
using SurfaceMesh = CGAL::Surface_mesh<Point>;
using Primitive = CGAL::AABB_face_graph_triangle_primitive<SurfaceMesh>;
using Tree = CGAL::AABB_tree<CGAL::AABB_traits<K, Primitive>>;
using Side = CGAL::Side_of_triangle_mesh<SurfaceMesh, K, CGAL::Default, Tree>;
namespace PMP = CGAL::Polygon_mesh_processing;

struct MeshField : Node {
    SurfaceMesh mesh;
    std::unique_ptr<Tree> tree;
    std::unique_ptr<Side> side;  // closed meshes only
    V3 mn, mx;

    float eval(V3 p) const override {
        Point q(p.x, p.y, p.z);
        float d = float(std::sqrt(tree->squared_distance(q)));
        return side && (*side)(q) == CGAL::ON_BOUNDED_SIDE ? -d : d;
    }
    bool bounds(V3& a, V3& b) const override {
        a = mn;
        b = mx;
        return true;
    }
};

}  // namespace
}  // namespace obs

using namespace obs;

OBS_EXPORT void* Field_FromMesh(void* mesh, bool closed) {
    OBS_GUARD(nullptr, {
        if (!mesh) return nullptr;
        const MeshData& m = *static_cast<const MeshData*>(mesh);
        std::vector<Point> pts;
        std::vector<std::vector<std::size_t>> polys;
        for (const V3& v : m.vertices) pts.emplace_back(v.x, v.y, v.z);
        auto ok = [&](int32_t i) { return i >= 0 && std::size_t(i) < pts.size(); };
        for (const auto& t : m.tris)
            if (ok(t[0]) && ok(t[1]) && ok(t[2])) polys.push_back({std::size_t(t[0]), std::size_t(t[1]), std::size_t(t[2])});
        for (const auto& f : m.quads)
            if (ok(f[0]) && ok(f[1]) && ok(f[2]) && ok(f[3])) {
                polys.push_back({std::size_t(f[0]), std::size_t(f[1]), std::size_t(f[2])});
                polys.push_back({std::size_t(f[0]), std::size_t(f[2]), std::size_t(f[3])});
            }
        PMP::repair_polygon_soup(pts, polys);
        if (polys.empty()) return nullptr;
        if (!PMP::is_polygon_soup_a_polygon_mesh(polys)) PMP::orient_polygon_soup(pts, polys);

        auto n = std::make_shared<MeshField>();
        PMP::polygon_soup_to_polygon_mesh(pts, polys, n->mesh);
        if (n->mesh.number_of_faces() == 0) return nullptr;
        n->tree = std::make_unique<Tree>(faces(n->mesh).first, faces(n->mesh).second, n->mesh);
        n->tree->build();
        n->tree->accelerate_distance_queries();
        if (closed) n->side = std::make_unique<Side>(*n->tree);
        CGAL::Bbox_3 b = n->tree->bbox();
        n->mn = {float(b.xmin()), float(b.ymin()), float(b.zmin())};
        n->mx = {float(b.xmax()), float(b.ymax()), float(b.zmax())};
        return wrap(n);
    });
}
