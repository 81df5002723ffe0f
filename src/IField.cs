namespace Obsaria;

/// <summary>
/// Abstraction over an implicit field handle.
/// </summary>
public interface IField
{
    /// <summary>
    /// Native handle of the field; non-zero when the
    /// field has been successfully constructed.
    /// </summary>
    nint RegistryHandle { get; }

    /// <summary>
    /// Extracts polyline iso-curves at the supplied region and detail level.
    /// </summary>
    Rhino.Geometry.Polyline[] GenerateContours(in Region region, float minFeatureSize);
}
