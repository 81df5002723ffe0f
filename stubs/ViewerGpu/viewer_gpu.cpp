// STAND-IN for the GPU viewer behind the ObsariaViewerGpu_* exports (ObsariaViewerGpuInterop.cs): the real one is a
// GPU renderer, not rebuilt here. This plain stand-in, compiled into ObsariaRuntime.dll, stores every setting, reports
// the Software start state (2), keeps an orbit camera (yaw, pitch, distance, target) driven by Drag/Zoom/ResetView/
// FrameAndLock, and on TryGetLatest, when anything changed, draws the background gradient and a coarse CPU
// sphere-traced Lambert shading of the node (normal colours in mode 1) within the crop or scene box into a BGRA frame.
// View axes come from the camera; it has no diagnostic and no start error.
#include "runtime.h"

#include <chrono>
#include <cstring>

using obs::V3;

namespace {

struct Box { V3 min, max; bool set = false; };

struct Viewer {
    obs::NodeP node;
    uint32_t mode = 0, projection = 0, theme = 0, groundShow = 0, occlusion = 0, smoothEdges = 0;
    V3 overhangDir{0, 0, 1};
    float overhangDeg = 45, thickMin = 0, thickMax = 1, groundCell = -1, stepFactor = 0.25f;
    V3 top{0.8f, 0.85f, 0.9f}, bottom{0.4f, 0.45f, 0.5f};
    float clipT[3] = {1, 1, 1};
    uint32_t clipInv[3] = {0, 0, 0};
    uint32_t w = 0, h = 0;
    Box scene, crop, framed;
    float yaw = 30, pitch = 30, dist = 5;  // degrees; distance from the target
    V3 target{0, 0, 0};
    int32_t lastX = 0, lastY = 0;
    uint32_t lastMode = 0;
    bool dirty = true;
    uint64_t epoch = 0;
    float renderTime = 0;
    std::vector<uint8_t> frame;

    // Camera basis in world space: right, up, back (toward the viewer).
    void basis(V3& r, V3& u, V3& b) const {
        float y = yaw * float(M_PI) / 180, p = pitch * float(M_PI) / 180;
        b = {std::cos(p) * std::sin(y), -std::cos(p) * std::cos(y), std::sin(p)};
        r = {std::cos(y), std::sin(y), 0};
        u = obs::cross(b, r);
    }
    float halfHeight() const { return dist * std::tan(20.0f * float(M_PI) / 180); }  // 40 degree field of view

    void frameBox(const Box& bx) {
        target = (bx.min + bx.max) * 0.5f;
        float radius = std::max(0.5f * obs::length(bx.max - bx.min), 1e-3f);
        dist = 1.1f * radius / std::sin(20.0f * float(M_PI) / 180);
        dirty = true;
    }
    void reset() {
        yaw = 30;
        pitch = 30;
        Box nb;
        if (framed.set) frameBox(framed);
        else if (scene.set) frameBox(scene);
        else if (crop.set) frameBox(crop);
        else if (node && node->bounds(nb.min, nb.max)) frameBox(nb);
        else { target = {0, 0, 0}; dist = 5; }
        dirty = true;
    }

    // The node cut by the clip planes of the scene box.
    float field(V3 p) const {
        float f = node->eval(p);
        if (!scene.set) return f;
        const float lo[3] = {scene.min.x, scene.min.y, scene.min.z}, hi[3] = {scene.max.x, scene.max.y, scene.max.z};
        const float q[3] = {p.x, p.y, p.z};
        for (int i = 0; i < 3; ++i) {
            float c = lo[i] + clipT[i] * (hi[i] - lo[i]);
            f = std::max(f, clipInv[i] ? c - q[i] : q[i] - c);
        }
        return f;
    }

    void render() {
        auto t0 = std::chrono::steady_clock::now();
        frame.assign(size_t(w) * h * 4, 255);
        V3 r, u, b;
        basis(r, u, b);
        Box bx = crop.set ? crop : scene;
        if (!bx.set && node && node->bounds(bx.min, bx.max)) bx.set = true;
        float hh = halfHeight(), aspect = h ? float(w) / float(h) : 1;
        for (uint32_t j = 0; j < h; ++j) {
            float s = h > 1 ? float(j) / float(h - 1) : 0;
            V3 bg = top * (1 - s) + bottom * s;
            for (uint32_t i = 0; i < w; ++i) {
                V3 c = bg;
                if (node && bx.set) {
                    float sx = (2 * (i + 0.5f) / w - 1) * aspect, sy = 1 - 2 * (j + 0.5f) / h;
                    V3 o, d;
                    if (projection == 1) { o = target + b * dist; d = r * (sx * hh / dist) + u * (sy * hh / dist) - b; }
                    else { o = target + b * dist + r * (sx * hh) + u * (sy * hh); d = b * -1.0f; }
                    d = d * (1.0f / obs::length(d));
                    shade(o, d, bx, c);
                }
                uint8_t* px = &frame[(size_t(j) * w + i) * 4];
                px[0] = uint8_t(std::clamp(c.z, 0.0f, 1.0f) * 255);
                px[1] = uint8_t(std::clamp(c.y, 0.0f, 1.0f) * 255);
                px[2] = uint8_t(std::clamp(c.x, 0.0f, 1.0f) * 255);
            }
        }
        ++epoch;
        dirty = false;
        renderTime = std::chrono::duration<float>(std::chrono::steady_clock::now() - t0).count();
    }

    // Sphere-traces the ray through the box; on a hit writes the shaded colour.
    void shade(V3 o, V3 d, const Box& bx, V3& c) const {
        float t0 = 0, t1 = 1e30f;
        const float oo[3] = {o.x, o.y, o.z}, dd[3] = {d.x, d.y, d.z};
        const float lo[3] = {bx.min.x, bx.min.y, bx.min.z}, hi[3] = {bx.max.x, bx.max.y, bx.max.z};
        for (int a = 0; a < 3; ++a) {
            if (std::abs(dd[a]) < 1e-12f) { if (oo[a] < lo[a] || oo[a] > hi[a]) return; continue; }
            float ta = (lo[a] - oo[a]) / dd[a], tb = (hi[a] - oo[a]) / dd[a];
            t0 = std::max(t0, std::min(ta, tb));
            t1 = std::min(t1, std::max(ta, tb));
        }
        float eps = 1e-4f * std::max(1.0f, obs::length(bx.max - bx.min));
        for (int k = 0; k < 64 && t0 <= t1; ++k) {
            V3 p = o + d * t0;
            float f = field(p);
            if (f < eps) {
                V3 n = obs::gradient(*node, p);
                float l = obs::length(n);
                n = l > 0 ? n * (1 / l) : d * -1.0f;
                if (mode == 1) { c = (n + V3{1, 1, 1}) * 0.5f; return; }
                float lambert = std::max(0.0f, -obs::dot(n, d));
                c = V3{0.85f, 0.85f, 0.85f} * (0.25f + 0.75f * lambert);
                return;
            }
            t0 += std::max(f, eps);
        }
    }
};

Viewer* V(void* h) { return static_cast<Viewer*>(h); }

uint32_t noText(uint8_t* buf, uint32_t len) {
    if (buf && len > 0) buf[0] = 0;
    return 0;
}

}  // namespace

#define VIEWER(fail, ...) do { Viewer* v = V(h); if (!v) return fail; OBS_GUARD(fail, __VA_ARGS__ v->dirty = true;); } while (0)

OBS_EXPORT void* ObsariaViewerGpu_Create() { OBS_GUARD(nullptr, return new Viewer();); return nullptr; }
OBS_EXPORT void ObsariaViewerGpu_Destroy(void* h) { delete V(h); }

OBS_EXPORT int32_t ObsariaViewerGpu_SetField(void* h, void* node) {
    VIEWER(0, { const obs::NodeP* n = obs::node(node); v->node = n ? *n : nullptr; });
    return 1;
}
OBS_EXPORT void ObsariaViewerGpu_SetMode(void* h, uint32_t m) { VIEWER(, v->mode = m;); }
OBS_EXPORT void ObsariaViewerGpu_SetOverhang(void* h, float x, float y, float z, float deg) {
    VIEWER(, v->overhangDir = {x, y, z}; v->overhangDeg = deg;);
}
OBS_EXPORT void ObsariaViewerGpu_SetThicknessRange(void* h, float mn, float mx) { VIEWER(, v->thickMin = mn; v->thickMax = mx;); }
OBS_EXPORT void ObsariaViewerGpu_SetProjection(void* h, uint32_t p) { VIEWER(, v->projection = p;); }
OBS_EXPORT void ObsariaViewerGpu_SetTheme(void* h, uint32_t t) { VIEWER(, v->theme = t;); }
OBS_EXPORT void ObsariaViewerGpu_SetBackground(void* h, float tr, float tg, float tb, float br, float bg, float bb) {
    VIEWER(, v->top = {tr, tg, tb}; v->bottom = {br, bg, bb};);
}
OBS_EXPORT void ObsariaViewerGpu_SetGround(void* h, uint32_t show, float cell) { VIEWER(, v->groundShow = show; v->groundCell = cell;); }
OBS_EXPORT void ObsariaViewerGpu_SetEffects(void* h, uint32_t occ, uint32_t smooth) { VIEWER(, v->occlusion = occ; v->smoothEdges = smooth;); }
OBS_EXPORT void ObsariaViewerGpu_SetClipPlanes(void* h, float tx, float ty, float tz, uint32_t ix, uint32_t iy, uint32_t iz) {
    VIEWER(, v->clipT[0] = tx; v->clipT[1] = ty; v->clipT[2] = tz; v->clipInv[0] = ix; v->clipInv[1] = iy; v->clipInv[2] = iz;);
}
OBS_EXPORT void ObsariaViewerGpu_SetStepFactor(void* h, float s) { VIEWER(, v->stepFactor = s;); }
OBS_EXPORT void ObsariaViewerGpu_SetSize(void* h, uint32_t w, uint32_t hh) { VIEWER(, v->w = w; v->h = hh;); }

// Row i = world axis i in view space: (screen x, screen y up, depth toward the viewer).
OBS_EXPORT void ObsariaViewerGpu_GetViewAxes(void* h, float* out9) {
    Viewer* v = V(h);
    if (!v || !out9) return;
    V3 r, u, b;
    v->basis(r, u, b);
    const float m[9] = {r.x, u.x, b.x, r.y, u.y, b.y, r.z, u.z, b.z};
    std::memcpy(out9, m, sizeof m);
}

// 0 hover (ends a drag), 1 pan (render pixels), 2 rotate (canvas pixels, 0.3 degree each); deltas within one drag.
OBS_EXPORT void ObsariaViewerGpu_Drag(void* h, int32_t x, int32_t y, uint32_t mode) {
    VIEWER(, {
        float dx = float(x - v->lastX), dy = float(y - v->lastY);
        if (mode == 2 && v->lastMode == 2) {
            v->yaw -= 0.3f * dx;
            v->pitch = std::clamp(v->pitch + 0.3f * dy, -90.0f, 90.0f);
        } else if (mode == 1 && v->lastMode == 1) {
            V3 r, u, b;
            v->basis(r, u, b);
            float s = 2 * v->halfHeight() / float(std::max(1u, v->h));
            v->target = v->target - r * (dx * s) + u * (dy * s);
        }
        v->lastX = x;
        v->lastY = y;
        v->lastMode = mode;
    });
}
OBS_EXPORT void ObsariaViewerGpu_Zoom(void* h, float amount) { VIEWER(, v->dist *= std::exp(-amount / 600.0f);); }
OBS_EXPORT void ObsariaViewerGpu_ResetView(void* h) { VIEWER(, v->reset();); }
OBS_EXPORT void ObsariaViewerGpu_SetSceneBounds(void* h, float a, float b, float c, float d, float e, float f) {
    VIEWER(, v->scene = {{a, b, c}, {d, e, f}, true};);
}
OBS_EXPORT void ObsariaViewerGpu_ClearSceneBounds(void* h) { VIEWER(, v->scene.set = false;); }
OBS_EXPORT void ObsariaViewerGpu_FrameAndLock(void* h, float a, float b, float c, float d, float e, float f) {
    VIEWER(, v->framed = {{a, b, c}, {d, e, f}, true}; v->frameBox(v->framed););
}
OBS_EXPORT void ObsariaViewerGpu_SetCropBox(void* h, float a, float b, float c, float d, float e, float f) {
    VIEWER(, v->crop = {{a, b, c}, {d, e, f}, true};);
}
OBS_EXPORT void ObsariaViewerGpu_ClearCropBox(void* h) { VIEWER(, v->crop.set = false;); }

OBS_EXPORT int32_t ObsariaViewerGpu_TryGetLatest(void* h, uint8_t* buf, uint32_t len, uint32_t* w, uint32_t* hh, uint64_t* epoch) {
    Viewer* v = V(h);
    if (!v || !buf || !w || !hh || !epoch || v->w == 0 || v->h == 0) return 0;
    OBS_GUARD(0, {
        if (v->dirty || v->frame.size() != size_t(v->w) * v->h * 4) v->render();
        if (v->epoch <= *epoch || v->frame.size() > len) return 0;
        std::memcpy(buf, v->frame.data(), v->frame.size());
        *w = v->w;
        *hh = v->h;
        *epoch = v->epoch;
        return 1;
    });
    return 0;
}
OBS_EXPORT float ObsariaViewerGpu_LastRenderTime(void* h) { return V(h) ? V(h)->renderTime : 0.0f; }
OBS_EXPORT uint32_t ObsariaViewerGpu_GetDiagnostic(void*, uint8_t* buf, uint32_t len) { return noText(buf, len); }
OBS_EXPORT uint32_t ObsariaViewerGpu_GetStartState(void* h) { return h ? 2u : 3u; }
OBS_EXPORT uint32_t ObsariaViewerGpu_GetStartError(void*, uint8_t* buf, uint32_t len) { return noText(buf, len); }
