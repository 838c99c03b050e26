/*
 * Gives the profile view a nullable string property for an organization identifier that bindings,
 * styles and XAML can set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace App.Views;

public partial class MyProfileView : UserControl
{
    /// <summary>
    /// The default value is null; the CLR wrapper below must use this field so bindings and the
    /// wrapper share one value.
    /// </summary>
    public static readonly StyledProperty<string?> CurrentOrganizationIdProperty =
        AvaloniaProperty.Register<MyProfileView, string?>(nameof(CurrentOrganizationId));

    public string? CurrentOrganizationId
    {
        get => GetValue(CurrentOrganizationIdProperty);
        set => SetValue(CurrentOrganizationIdProperty, value);
    }
}
