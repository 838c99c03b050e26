/*
 * Bundles the ticket and store loader delegates into one value. The constructor throws
 * ArgumentNullException for either null argument, and get-only properties keep both fixed
 * afterwards.
 */
using System;
using System.Collections.Generic;
using App.Localization;
using App.Models;
using App.Services;
using System.Threading.Tasks;

namespace App.Models;

internal sealed class TicketListDataRequests
{
    internal TicketListDataRequests(
        Func<Task<List<TicketItem>>> getTicketsAsync,
        Func<Task<List<Store>>> getStoresAsync)
    {
        GetTicketsAsync = getTicketsAsync ?? throw new ArgumentNullException(nameof(getTicketsAsync));
        GetStoresAsync = getStoresAsync ?? throw new ArgumentNullException(nameof(getStoresAsync));
    }

    internal Func<Task<List<TicketItem>>> GetTicketsAsync { get; }
    internal Func<Task<List<Store>>> GetStoresAsync { get; }
}
