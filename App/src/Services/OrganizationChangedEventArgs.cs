/*
 * Carries the organization ids from before and after a switch; the session service reconnects the
 * hub for the current id and only logs the previous one.
 */
using System;

namespace App.Services;

public sealed class OrganizationChangedEventArgs : EventArgs
{
    public OrganizationChangedEventArgs(string previousOrganizationId, string currentOrganizationId)
    {
        PreviousOrganizationId = previousOrganizationId;
        CurrentOrganizationId = currentOrganizationId;
    }

    public string PreviousOrganizationId { get; }

    public string CurrentOrganizationId { get; }
}
