// ObsariaRuntime: Field_FromSamplePoints / Field_FromSamplePoints2D — modified-Shepard inverse-distance
// interpolation of the k nearest samples, found with CGAL's Orthogonal_k_neighbor_search.
#include "runtime.h"

#include <CGAL/Orthogonal_k_neighbor_search.h>
#include <CGAL/Search_traits_2.h>
#include <CGAL/Search_traits_3.h>
#include <CGAL/Search_traits_adapter.h>
#include <CGAL/Simple_cartesian.h>
#include <CGAL/property_map.h>

using namespace obs;

namespace {

using K = CGAL::Simple_cartesian<double>;

template <class Point, class BaseTraits>
struct SampleField : Node {
    using Map = typename CGAL::Pointer_property_map<Point>::type;
    using Traits = CGAL::Search_traits_adapter<std::size_t, Map, BaseTraits>;
    using Search = CGAL::Orthogonal_k_neighbor_search<Traits>;
    using Tree = typename Search::Tree;
    using Distance = typename Search::Distance;

    std::vector<Point> pts;
    std::vector<float> vals;
    unsigned k;
    float maxDist, fill;
    Map map;
    std::unique_ptr<Tree> tree;

    SampleField(std::vector<Point> p, std::vector<float> v, unsigned kk, float md, float f)
        : pts(std::move(p)), vals(std::move(v)), k(kk), maxDist(md), fill(f) {
        map = CGAL::make_property_map(pts);
        std::vector<std::size_t> ids(pts.size());
        for (std::size_t i = 0; i < ids.size(); ++i) ids[i] = i;
        tree = std::make_unique<Tree>(ids.begin(), ids.end(), typename Tree::Splitter(), Traits(map));
        tree->build();  // built now, so concurrent searches only read it
    }

    float interpolate(const Point& q) const {
        // One extra neighbour sets the radius R; its own weight would be zero, so the blend does not
        // jump when the neighbour set changes. With no extra neighbour, plain 1/d^2 weights.
        bool extra = pts.size() > k;
        Search search(*tree, q, extra ? k + 1 : unsigned(pts.size()), 0, true, Distance(map));
        std::vector<std::pair<double, float>> near;  // distance, value
        for (auto it = search.begin(); it != search.end(); ++it)
            near.push_back({std::sqrt(it->second), vals[it->first]});
        if (near.empty()) return fill;
        if (maxDist > 0 && near[0].first > maxDist) return fill;
        if (near[0].first == 0) return near[0].second;
        double R = 0;
        if (extra) {
            R = near.back().first;
            near.pop_back();
        }
        double sw = 0, sv = 0;
        for (auto& [d, v] : near) {
            double w = extra ? (R - d) / (R * d) : 1 / d;
            w *= w;
            sw += w;
            sv += w * v;
        }
        if (!(sw > 0)) {  // every neighbour as far as the extra one: equal weights
            for (auto& [d, v] : near) sv += v;
            return float(sv / near.size());
        }
        return float(sv / sw);
    }
};

struct Field3 : SampleField<K::Point_3, CGAL::Search_traits_3<K>> {
    using SampleField::SampleField;
    float eval(V3 p) const override { return interpolate(K::Point_3(p.x, p.y, p.z)); }
};

struct Field2 : SampleField<K::Point_2, CGAL::Search_traits_2<K>> {
    using SampleField::SampleField;
    float eval(V3 p) const override { return interpolate(K::Point_2(p.x, p.y)); }
};

}  // namespace

OBS_EXPORT void* Field_FromSamplePoints(const V3* points, const float* values, uint32_t count, uint32_t k,
                                        float maxDist, float fill) {
    OBS_GUARD(nullptr, {
        if (!points || !values || count == 0 || k == 0) return nullptr;
        std::vector<K::Point_3> pts;
        for (uint32_t i = 0; i < count; ++i) pts.emplace_back(points[i].x, points[i].y, points[i].z);
        return wrap(std::make_shared<Field3>(std::move(pts), std::vector<float>(values, values + count), k, maxDist, fill));
    });
}

OBS_EXPORT void* Field_FromSamplePoints2D(const V3* points, const float* values, uint32_t count, uint32_t k,
                                          float maxDist, float fill) {
    OBS_GUARD(nullptr, {
        if (!points || !values || count == 0 || k == 0) return nullptr;
        std::vector<K::Point_2> pts;
        for (uint32_t i = 0; i < count; ++i) pts.emplace_back(points[i].x, points[i].y);
        return wrap(std::make_shared<Field2>(std::move(pts), std::vector<float>(values, values + count), k, maxDist, fill));
    });
}
