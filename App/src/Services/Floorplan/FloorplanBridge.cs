using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices.JavaScript;
using System.Text.Json;

namespace App.Services.Floorplan;

/// <summary>
/// Browserブリッジ用オプション（<see cref="System.TimeProvider"/> を含む）。<br/>
/// ブリッジの各処理速度・タイムアウトは本オプションでまとめて制御する。
/// </summary>
public sealed record BridgeOptions
{
    /// <summary>readyポーリング / 間引きデバウンス周期など短周期タイマーの既定値。</summary>
    public TimeSpan PingInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>読込完了(C#)が届かないまま ready ポーリングを打ち切る上限。</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>exportPoll ポーリング周期。</summary>
    public TimeSpan ExportPollInterval { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>exportFloorplan 全体のタイムアウト。<br/>
    /// 既定値は <see cref="FloorplanEditorCalls.ExportOverallTimeout"/> と同一であることを契約とする。</summary>
    public TimeSpan ExportOverallTimeout { get; init; } = FloorplanEditorCalls.ExportOverallTimeout;

    /// <summary>GetDesignState 間引きウィンドウ（約1Hz）。</summary>
    public TimeSpan DraftMinInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>無応答検知のしきい値。</summary>
    public int UnresponsiveAfter { get; init; } = 3;

    /// <summary>scriptJson の上限文字数（約8MB）。</summary>
    public int MaxScriptChars { get; init; } = 8_000_000;

    /// <summary>storedArgs の上限文字数（約4MB）。<br/>
    /// <see cref="MaxScriptChars"/> と独立させ、引数保存データの最大ボディサイズのみを縮小する。</summary>
    public int MaxStoreArgsChars { get; init; } = 4_000_000;

    /// <summary>コマンド種別→JS応答タイムアウトの対応。既定は未設定。</summary>
    public Func<string, TimeSpan>? TimeoutFor { get; init; }

    /// <summary>時刻取得の抽象。ユニットテストはフェイクを注入して決定的にテストする。</summary>
    public System.TimeProvider Time { get; init; } = System.TimeProvider.System;
}

/// <summary>
/// 読込済みフロアプランの CURRENT の width / depth / height（cm）。未読込なら無し。
/// </summary>
public sealed record DesignMeasured(double W, double D, double H);

/// <summary>
/// JSランタイムワーカーが定期送出する CURRENT（getdraft）の外観状態。
/// </summary>
/// <remarks>
/// <paramref name="Measured"/> は無し得る（デザイナ読込完了前）。
/// </remarks>
public sealed record DesignState(string Mode, bool Ready, string? Error, string? EntryId, DesignMeasured? Measured);
