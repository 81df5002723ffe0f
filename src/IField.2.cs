using System;
using Obsaria.Geometry;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// RegistryHandle is a native handle for the field; the batch methods take arrays of points.
    /// </summary>
    public interface IField
    {
        IntPtr RegistryHandle { get; }
        
        float EvaluateAtPoint(Vector3 point);
        Vector3 EvaluateGradientAtPoint(Vector3 point);
        
        float[] EvaluateAtPoints(Vector3[] points);

        Vector3[] EvaluateGradientAtPoints(Vector3[] points);

        /// <summary>
        /// region is passed by reference as read-only, so it is not copied.
        /// </summary>
        Polyline[] GenerateContours(in Region region, float minFeatureSize);
    }
}
