// ObsariaRuntime: OpenVDB files (Volume.cs TryWriteVdbFile / TryReadVdbFile) and the VdbFileGrids handle.
// The last read and write errors are thread-local UTF-8 without a final period (the C# appends one).
#include "volume.h"

#include <openvdb/io/File.h>
#include <openvdb/tools/ValueTransformer.h>

#include <string>

using namespace openvdb;

namespace {

thread_local std::string lastReadError, lastWriteError;

struct FileGrid { std::string name, reason; FloatGrid::Ptr grid; };
struct VdbFileGrids { std::vector<FileGrid> grids; };

VdbFileGrids* fileGrids(void* h) { return static_cast<VdbFileGrids*>(h); }

// OpenVDB's messages start with the exception name ("IoError: ...") and may end in a period.
std::string reason(const std::exception& e) {
    std::string s = e.what();
    size_t colon = s.find(": ");
    if (colon != std::string::npos && colon < 20 && s.find(' ') > colon) s = s.substr(colon + 2);
    while (!s.empty() && (s.back() == '.' || s.back() == ' ')) s.pop_back();
    return s.empty() ? "unknown error" : s;
}

// Lengths times scale: the voxel positions and sizes, and the distances of a level set.
void scaleGrid(FloatGrid& g, float scale) {
    if (scale == 1.0f) return;
    math::Transform::Ptr xf = g.constTransform().copy();
    xf->postScale(double(scale));
    g.setTransform(xf);
    if (g.getGridClass() != GRID_LEVEL_SET) return;
    tools::foreach(g.beginValueAll(), [scale](const FloatGrid::ValueAllIter& it) { it.setValue(*it * scale); });
    g.tree().root().setBackground(g.background() * scale, false);
}

}  // namespace

OBS_EXPORT bool ScalarVolume_WriteVdbFile(void* const* vols, const char* const* names, uint32_t n, const char* path,
                                          float scale) {
    try {
        obs::initVdb();
        if (!path || !*path) { lastWriteError = "no file path was given"; return false; }
        if (n == 0 || !vols || !names) { lastWriteError = "there is no volume to write"; return false; }
        if (!(scale > 0) || !std::isfinite(scale)) { lastWriteError = "the scale must be a positive number"; return false; }
        GridPtrVec grids;
        for (uint32_t i = 0; i < n; ++i) {
            const FloatGrid* g = obs::grid(vols[i]);
            if (!g) { lastWriteError = "volume " + std::to_string(i + 1) + " is empty"; return false; }
            FloatGrid::Ptr c = g->deepCopy();
            c->setName(names[i] ? names[i] : "");
            scaleGrid(*c, scale);
            grids.push_back(c);
        }
        io::File file(path);
        file.write(grids);
        file.close();
        return true;
    } catch (const std::exception& e) {
        lastWriteError = reason(e);
    } catch (...) {
        lastWriteError = "unknown error";
    }
    return false;
}

OBS_EXPORT const char* ScalarVolume_GetLastWriteError() { return lastWriteError.c_str(); }

OBS_EXPORT void* ScalarVolume_ReadVdbFile(const char* path, float scale) {
    try {
        obs::initVdb();
        if (!path || !*path) { lastReadError = "no file path was given"; return nullptr; }
        if (!(scale > 0) || !std::isfinite(scale)) { lastReadError = "the scale must be a positive number"; return nullptr; }
        io::File file(path);
        file.open(false);
        GridPtrVecPtr all = file.getGrids();
        file.close();
        auto* out = new VdbFileGrids();
        for (const GridBase::Ptr& base : *all) {
            FileGrid fg{base->getName(), "", nullptr};
            if (FloatGrid::Ptr f = gridPtrCast<FloatGrid>(base)) {
                fg.grid = f;
            } else if (DoubleGrid::Ptr d = gridPtrCast<DoubleGrid>(base)) {
                // Doubles are narrowed to floats.
                fg.grid = FloatGrid::create(FloatTree::Ptr(new FloatTree(d->tree())));
                fg.grid->setTransform(d->constTransform().copy());
                fg.grid->setGridClass(d->getGridClass());
            } else if (base->isType<Vec3SGrid>() || base->isType<Vec3DGrid>() || base->isType<Vec3IGrid>()) {
                fg.reason = "it holds vectors";
            } else {
                fg.reason = "it holds values of type " + base->valueType();
            }
            if (fg.grid) scaleGrid(*fg.grid, scale);
            out->grids.push_back(std::move(fg));
        }
        return out;
    } catch (const std::exception& e) {
        lastReadError = reason(e);
    } catch (...) {
        lastReadError = "unknown error";
    }
    return nullptr;
}

OBS_EXPORT const char* ScalarVolume_GetLastReadError() { return lastReadError.c_str(); }

OBS_EXPORT uint32_t VdbFileGrids_GetCount(void* h) { return h ? uint32_t(fileGrids(h)->grids.size()) : UINT32_MAX; }

OBS_EXPORT const char* VdbFileGrids_GetName(void* h, uint32_t i) {
    return h && i < fileGrids(h)->grids.size() ? fileGrids(h)->grids[i].name.c_str() : nullptr;
}

OBS_EXPORT const char* VdbFileGrids_GetReason(void* h, uint32_t i) {
    if (!h || i >= fileGrids(h)->grids.size() || fileGrids(h)->grids[i].reason.empty()) return nullptr;
    return fileGrids(h)->grids[i].reason.c_str();
}

OBS_EXPORT void* VdbFileGrids_TakeVolume(void* h, uint32_t i) {
    OBS_GUARD(nullptr, {
        if (!h || i >= fileGrids(h)->grids.size()) return nullptr;
        return obs::wrapGrid(std::move(fileGrids(h)->grids[i].grid));
    });
}

OBS_EXPORT void VdbFileGrids_Destroy(void* h) { delete fileGrids(h); }
