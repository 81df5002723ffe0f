// ObsariaRuntime: the ScalarVolume handle (an OpenVDB float grid) and helpers shared by the volume sources.
#pragma once

#include "runtime.h"

#include <openvdb/openvdb.h>

namespace obs {

struct ScalarVolumeH { openvdb::FloatGrid::Ptr grid; };

inline openvdb::FloatGrid* grid(void* h) { return h ? static_cast<ScalarVolumeH*>(h)->grid.get() : nullptr; }
inline void* wrapGrid(openvdb::FloatGrid::Ptr g) { return g ? new ScalarVolumeH{std::move(g)} : nullptr; }

// openvdb::initialize() once per process (std::call_once).
void initVdb();

// A deep copy of b on a's transform (trilinear; level sets rebuilt), or a deep copy of b when the transforms match.
openvdb::FloatGrid::Ptr resampleOnto(const openvdb::FloatGrid& a, const openvdb::FloatGrid& b);

}  // namespace obs
