/*
 * Turns a health tile into a control widget model. It trims the tile's status and extra text and
 * sorts the status into success, warning, error or unknown using three case-insensitive word sets.
 * It also picks an action label from the tile id. Create is the entry point, and Classify and
 * NullIfWhiteSpace are helpers it calls.
 */
using System;
using System.Collections.Generic;

namespace App.Models;

public static class DashboardHealthProjection
{
    private static readonly HashSet<string> SuccessStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "healthy", "success", "online", "active", "operational", "normal", "ok", "available"
    };

    private static readonly HashSet<string> WarningStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "warning", "degraded", "attention", "partial", "impaired"
    };

    private static readonly HashSet<string> ErrorStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "error", "critical", "failed", "failure", "offline", "unavailable", "down"
    };

    /// <summary>
    /// Projects one existing desktop health tile without changing its API or polling.
    /// </summary>
    public static ControlWidgetModel Create(ModuleTile tile)
    {
        // A missing value remains unknown rather than becoming a successful status.
        string status = NullIfWhiteSpace(tile.CurrentStatus);
        string summary = NullIfWhiteSpace(tile.ExtraText);

        // For example, status " Degraded " with blank ExtraText gives StatusText "Degraded",
        // StatusType "warning" and an empty Summary. A null status gives "Unknown", "unknown" and
        // "Health data unavailable".
        return new ControlWidgetModel
        {
            Id = tile.Id,
            Title = tile.Title,
            IconKind = tile.IconKind,
            StatusText = status ?? "Unknown",
            StatusType = status is null ? "unknown" : Classify(status),
            Summary = summary ?? (status is null ? "Health data unavailable" : string.Empty),
            NumberText = tile.Value?.ToString(),
            PrimaryAction = tile.Id switch
            {
                "accessRights" => "Open Access Control",
                "exitGates" => "Manage Gates",
                "perimeterProtection" => "Manage Perimeter",
                "temperature" => "View Sensors",
                _ => "Open"
            }
        };
    }

    /// <summary>
    /// Sets are checked in order success, warning, error, and matching ignores case, so "OK"
    /// returns "success". A word found in none of them returns "unknown".
    /// </summary>
    private static string Classify(string suppliedStatus)
    {
        string normalized = suppliedStatus.Trim();
        if (SuccessStatuses.Contains(normalized)) return "success";
        if (WarningStatuses.Contains(normalized)) return "warning";
        if (ErrorStatuses.Contains(normalized)) return "error";
        return "unknown";
    }

    /// <summary>
    /// Maps null, empty and whitespace-only text to null, and otherwise returns the text with
    /// surrounding whitespace removed.
    /// </summary>
    private static string NullIfWhiteSpace(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
