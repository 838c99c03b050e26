/*
 * Record describing a zone inside a store, with optional illustration, activity and threshold
 * data.
 */
using System;

namespace App.Models;

/// <summary>
/// The last three parameters default to null, so callers may omit them.
/// </summary>
public record ZoneInfo(
    string Id,
    string OrganizationId,
    string StoreId,
    string Name,
    string Code,
    string Location,
    string ZoneCategory,
    string? ZoneIlustrationUrl = null,
    int? ZoneActivity = null,
    ZoneThreshold? ZoneThreshold = null);

public record ZoneThreshold
    (
        string Name,
        string Type
    );
