namespace App.Services.Floorplan;

/// <summary>The result of resolving a device type against the floorplan catalogue.</summary>
public enum DeviceDesignState
{
    NoType,
    Design,
    Refused,
    NoDesign,
    NotInCatalog
}

/// <summary>A model file the user picked: its name, its bytes, and whether the read stopped at the size cap.</summary>
public sealed record ModelPick(string Name, byte[] Bytes, bool Truncated);
