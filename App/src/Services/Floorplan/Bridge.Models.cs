/*
 * Result types for floorplan bridge calls, with a value-less one and a generic one that carries a
 * value; both count as ok only when Failure is BridgeFailure.None. Two records describe the editor
 * and its notices.
 */
namespace App.Services.Floorplan;

public readonly record struct BridgeResult(
    BridgeFailure Failure,
    string? Error = null,
    string? Code = null)
{
    public bool IsOk => Failure == BridgeFailure.None;
    public static BridgeResult Ok => new(BridgeFailure.None);
}

public readonly record struct BridgeResult<T>(
    T? Value,
    BridgeFailure Failure,
    string? Error = null,
    string? Code = null)
{
    public bool IsOk => Failure == BridgeFailure.None;
    public static BridgeResult<T> Success(T value) => new(value, BridgeFailure.None);
    /// <summary>
    /// Fail leaves Value at its default, so callers should check IsOk before reading Value.
    /// </summary>
    public static BridgeResult<T> Fail(BridgeFailure failure, string? error = null, string? code = null)
        => new(default, failure, error, code);

    /// <summary>Failure wrapped up to a value-less result.</summary>
    public BridgeResult Plain() => new(Failure, Error, Code);
}

public sealed record EditorInfo(int Protocol, string EditorVersion, string WebGlMode, string WebGlReason);
public sealed record EditorNotice(string Level, string Text);
