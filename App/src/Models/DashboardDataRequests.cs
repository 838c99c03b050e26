using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace App.Models;

/// <summary>
/// The asynchronous operations backing one passive dashboard refresh.
/// Each field is a zero-argument delegate, so the caller supplies whichever
/// bound REST methods it has without this layer naming a client type.
/// </summary>
public sealed class DashboardDataRequests
{
    public DashboardDataRequests(
        Func<Task<DashboardData>> getDashboardAsync,
        Func<Task<List<VisitorProfile>>> getVisitorsAsync,
        Func<Task<ClientsData>> getClientsAsync,
        Func<Task<List<TaskItem>>> getTaskItemsAsync,
        Func<Task<List<TicketItem>>> getTicketsAsync,
        Func<Task<CustomerStatisticsDto>> getCustomerStatisticsAsync,
        Func<Task<List<Alarm>>> getAlarmItemsAsync,
        Func<Task<DashboardModuleSelectionResult>> getSelectedModulesAsync = null,
        Func<IEnumerable<string>, IEnumerable<string>, Task<string>> setSelectedModulesAsync = null)
    {
        // Checks run in parameter order, so when several delegates are null the exception names
        // the earliest one in the list.
        GetDashboardAsync = getDashboardAsync ?? throw new ArgumentNullException(nameof(getDashboardAsync));
        GetVisitorsAsync = getVisitorsAsync ?? throw new ArgumentNullException(nameof(getVisitorsAsync));
        GetClientsAsync = getClientsAsync ?? throw new ArgumentNullException(nameof(getClientsAsync));
        GetTaskItemsAsync = getTaskItemsAsync ?? throw new ArgumentNullException(nameof(getTaskItemsAsync));
        GetTicketsAsync = getTicketsAsync ?? throw new ArgumentNullException(nameof(getTicketsAsync));
        GetCustomerStatisticsAsync = getCustomerStatisticsAsync ?? throw new ArgumentNullException(nameof(getCustomerStatisticsAsync));
        GetAlarmItemsAsync = getAlarmItemsAsync ?? throw new ArgumentNullException(nameof(getAlarmItemsAsync));
        // Without a reader, the selection comes back as an authoritative empty module list with
        // null nav modules, not as an unconfirmed fallback.
        GetSelectedModulesAsync = getSelectedModulesAsync ?? NoSelectedModulesAsync;
        // Without a writer, saving a selection does nothing and reports a null string.
        SetSelectedModulesAsync = setSelectedModulesAsync ?? NoSelectionWriteAsync;
    }

    public Func<Task<DashboardData>> GetDashboardAsync { get; }
    public Func<Task<List<VisitorProfile>>> GetVisitorsAsync { get; }
    public Func<Task<ClientsData>> GetClientsAsync { get; }
    public Func<Task<List<TaskItem>>> GetTaskItemsAsync { get; }
    public Func<Task<List<TicketItem>>> GetTicketsAsync { get; }
    public Func<Task<CustomerStatisticsDto>> GetCustomerStatisticsAsync { get; }
    public Func<Task<List<Alarm>>> GetAlarmItemsAsync { get; }
    public Func<Task<DashboardModuleSelectionResult>> GetSelectedModulesAsync { get; }
    public Func<IEnumerable<string>, IEnumerable<string>, Task<string>> SetSelectedModulesAsync { get; }

    /// <summary>
    /// Built through Chosen, so IsAuthoritative is true even though no backend was asked.
    /// </summary>
    private static Task<DashboardModuleSelectionResult> NoSelectedModulesAsync() =>
        Task.FromResult(DashboardModuleSelectionResult.Chosen(Array.Empty<string>()));

    /// <summary>
    /// Ignores both id lists and completes at once with null.
    /// </summary>
    private static Task<string> NoSelectionWriteAsync(
        IEnumerable<string> moduleIds,
        IEnumerable<string> navModuleIds) =>
        Task.FromResult<string>(null);
}
