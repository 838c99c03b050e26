using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>The dashboard's width class; DashboardLayoutResolver picks it from the window width.</summary>
public enum DashboardLayoutMode
{
    Phone,
    Tablet,
    Desktop,
}

/// <summary>How current the dashboard's operational data is; nothing verified yet is the default.</summary>
public enum OperationalDataFreshness
{
    Unavailable,
    Stale,
    Fresh,
}

/// <summary>Whether a store works on a holiday; stored by member name.</summary>
public enum HolidayWorkStatus
{
    Closed,
    Open,
}

/// <summary>What happens to an organization the deleted account still owns.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AccountDeletionOrganizationAction>))]
public enum AccountDeletionOrganizationAction
{
    TransferOwnership,
    DeleteOrganization,
}

[JsonConverter(typeof(JsonStringEnumConverter<AccountDeletionRequestStatus>))]
public enum AccountDeletionRequestStatus
{
    Requested,
    Processing,
    Completed,
    Cancelled,
    Failed,
}

/// <summary>A card on the dashboard grid; the "add" card is never dragged.</summary>
public interface IDashboardCard
{
    string Id { get; }
    bool IsAdd { get; }
}

/// <summary>A store on the tickets map with its open-ticket count.</summary>
public sealed record StoreMapPin(
    string StoreId,
    string StoreName,
    double Latitude,
    double Longitude,
    int TicketCount,
    string PinColor,
    bool HasTickets);
