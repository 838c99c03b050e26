/*
 * Bindable header button model with a fixed icon and command, plus a tooltip and visible, busy and
 * destructive flags whose generated properties raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace App.Navigation;

public partial class HeaderAction(MaterialIconKind icon, string tooltip, IRelayCommand command) : ObservableObject
{
	public MaterialIconKind Icon { get; } = icon;
	
	[ObservableProperty]
	private string _toolTip = tooltip;
	
	/// <summary>
	/// Starts true, so a new action shows until it is hidden.
	/// </summary>
	[ObservableProperty]
	private bool _isVisible = true;

	[ObservableProperty]
	private bool _isBusy;

	[ObservableProperty]
	private bool _isDestructive;

	public IRelayCommand Command { get; } = command;
}
