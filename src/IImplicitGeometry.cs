/*
 * Describes implicit geometry as a field that also exposes a bounding box, and offers Boolean,
 * offset, shell, blend and morph operations. Every operation returns void.
 */
using Obsaria.Geometry;

namespace Obsaria
{
    public interface IImplicitGeometry : IField
    {
        AABB AABB { get; }
        
        void Union(IImplicitGeometry other);
        void Difference(IImplicitGeometry other);
        void Intersection(IImplicitGeometry other);
        void Offset(IField offset);
        void Shell(IField shell);
        void Blend(IImplicitGeometry other, IField blend, IField bulge);
        void Morph(IImplicitGeometry other, IField morph);
    }
}
