using System.Text.Json;
using App.Models;

namespace App.Services.Floorplan;

/// <summary>Size of a floor plan layout as it is sent to the server, in characters of JSON.</summary>
public static class StoreLayoutLimits
{
    public static long Measure(StoreLayoutDocument document) => JsonSerializer.Serialize(document).Length;
}
