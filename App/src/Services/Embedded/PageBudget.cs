using System.Text;

namespace App.Services.Embedded;

/// <summary>
/// The size check of the embedded page: the caller's limit, capped by what the
/// WebView2 navigation accepts, measured as UTF-8 bytes.
/// </summary>
public readonly record struct PageBudgetResult(bool Ok, long Bytes, int Limit);

public static class PageBudget
{
    public const int DefaultMaxBytes = 1_400_000;
    public const int Webview2HardCapBytes = 1_572_834;

    public static PageBudgetResult Check(string html, int maxBytes = DefaultMaxBytes)
    {
        ArgumentNullException.ThrowIfNull(html);
        // A caller limit above the cap is lowered to it: asking for 2,000,000 checks against
        // 1,572,834.
        var limit = Math.Min(maxBytes, Webview2HardCapBytes);
        // Bytes, not characters: "é" counts as two.
        var bytes = Encoding.UTF8.GetByteCount(html);
        // A page exactly at the limit passes.
        return new PageBudgetResult(bytes <= limit, bytes, limit);
    }
}
