namespace Obsaria;

/// <summary>
/// Abstraction over an implicit field handle.
/// </summary>
public interface IField
{
    /// <summary>
    /// Native handle of the field; non-zero when the
    /// field has been successfully constructed.
    /// RegistryHandle is a native handle for the field; the batch methods take arrays of points.
    /// </summary>
    nint RegistryHandle { get; }

    float EvaluateAtPoint(Vector3 point);
    /// <summary>
    /// Field throws when the gradient cannot be evaluated.
    /// </summary>
    Vector3 EvaluateGradientAtPoint(Vector3 point);
    
    /// <summary>
    /// Returns one value per input point, in the same order.
    /// </summary>
    float[] EvaluateAtPoints(Vector3[] points);

    /// <summary>
    /// Returns one gradient per input point, in the same order.
    /// </summary>
    Vector3[] EvaluateGradientAtPoints(Vector3[] points);

    /// <summary>
    /// Extracts polyline iso-curves at the supplied region and detail level.
    /// region is passed by reference as read-only, so it is not copied.
    /// </summary>
    Rhino.Geometry.Polyline[] GenerateContours(in Region region, float minFeatureSize);
}
