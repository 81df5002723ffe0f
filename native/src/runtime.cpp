// ObsariaRuntime: helpers shared by every part of the engine.
#include "runtime.h"

namespace obs {

bool invert(const Mat4& in, Mat4& out) {
    double a[4][8];
    for (int i = 0; i < 4; ++i)
        for (int j = 0; j < 8; ++j) a[i][j] = j < 4 ? in.m[i][j] : (j - 4 == i ? 1.0 : 0.0);
    for (int c = 0; c < 4; ++c) {
        int piv = c;
        for (int r = c + 1; r < 4; ++r)
            if (std::fabs(a[r][c]) > std::fabs(a[piv][c])) piv = r;
        if (std::fabs(a[piv][c]) < 1e-12) return false;
        if (piv != c)
            for (int j = 0; j < 8; ++j) std::swap(a[c][j], a[piv][j]);
        double d = a[c][c];
        for (int j = 0; j < 8; ++j) a[c][j] /= d;
        for (int r = 0; r < 4; ++r) {
            if (r == c) continue;
            double f = a[r][c];
            for (int j = 0; j < 8; ++j) a[r][j] -= f * a[c][j];
        }
    }
    for (int i = 0; i < 4; ++i)
        for (int j = 0; j < 4; ++j) out.m[i][j] = static_cast<float>(a[i][j + 4]);
    return true;
}

V3 gradient(const Node& n, V3 p) {
    float h = 1e-4f * std::max(1.0f, length(p));
    auto d = [&](V3 e) { return (n.eval(p + e * h) - n.eval(p - e * h)) / (2 * h); };
    return {d({1, 0, 0}), d({0, 1, 0}), d({0, 0, 1})};
}

}  // namespace obs
