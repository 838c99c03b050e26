/*
 * Immutable records describing a device model as positioned, rotated, colored parts with optional
 * mesh and material, plus a built result pairing bytes with overall dimensions.
 */
namespace App.Services.Floorplan;

public sealed record DeviceModelPart(
    string Name,
    string Shape,
    double Width,
    double Depth,
    double Height,
    double X,
    double Y,
    double Z,
    double RotationX,
    double RotationY,
    double RotationZ,
    string Color)
{
    /// <summary>
    /// System.Text.Json skips Mesh when serializing, while Material is still written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DeviceModelMesh? Mesh { get; init; }

    public DeviceModelMaterial? Material { get; init; }
}

public sealed record DeviceModelMaterial(double Roughness, double Metallic);

public sealed record DeviceModelBuild(byte[] Bytes, double Width, double Depth, double Height);
