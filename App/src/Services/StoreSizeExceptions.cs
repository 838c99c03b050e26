namespace App.Services;

/// <summary>The server refused a floor plan layout as too large.</summary>
public sealed class LayoutTooLargeException(long bytes, long limit)
    : Exception($"The floor plan is {bytes:N0} bytes; the limit is {limit:N0}.")
{
    public long Bytes { get; } = bytes;
    public long Limit { get; } = limit;
}

/// <summary>The server refused a store plan as too large.</summary>
public sealed class StorePlanTooLargeException(long bytes, long limit)
    : Exception($"The store plan is {bytes:N0} bytes; the limit is {limit:N0}.")
{
    public long Bytes { get; } = bytes;
    public long Limit { get; } = limit;
}
