// ObsariaRuntime: the VectorVolume handle (an OpenVDB Vec3s grid, zero background), VectorVolume.cs.
#pragma once

#include "runtime.h"

#include <openvdb/openvdb.h>

namespace obs {

struct VectorVolumeH { openvdb::Vec3SGrid::Ptr grid; };

inline openvdb::Vec3SGrid* vgrid(void* h) { return h ? static_cast<VectorVolumeH*>(h)->grid.get() : nullptr; }
inline void* wrapVGrid(openvdb::Vec3SGrid::Ptr g) { return g ? new VectorVolumeH{std::move(g)} : nullptr; }

}  // namespace obs
