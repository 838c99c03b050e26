/*
 * Wraps an Organization for binding, passing through its Id and Name and adding an active flag
 * that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Models;

public partial class OrganizationItem : ObservableObject
{
    public Organization Org { get; }
    public string Id => Org.Id;
    public string Name => Org.Name;

    [ObservableProperty]
    private bool _isActive;

    public OrganizationItem(Organization org, bool isActive = false)
    {
        Org = org;
        // Sets the backing field directly, so construction raises no property-change event.
        _isActive = isActive;
    }
}
