/*
 * Selects a meshing algorithm, stored as an unsigned 32-bit value.
 */
namespace Obsaria
{
    public enum MeshAlgorithm : uint
    {
        /// <summary>
        /// Explicit numbers keep each choice's value fixed if members are reordered.
        /// </summary>
        MarchingCubes = 0,
        DualContouring = 1
    }
}
