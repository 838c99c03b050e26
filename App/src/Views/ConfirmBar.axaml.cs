/*
 * A confirmation bar whose visibility follows IsOpen and whose confirm button gets a "destructive"
 * style class while IsDestructive is true. The message, button texts and both commands are styled
 * properties that bindings can set. OnPropertyChanged keeps the two derived states in step with
 * their properties. The constructor hides the bar so that it matches IsOpen's default of false.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.Input;

namespace App.Views
{
    public partial class ConfirmBar : UserControl
    {
        /// <summary>
        /// IsOpen drives IsVisible only in one direction, through OnPropertyChanged. Changing
        /// IsVisible directly does not update IsOpen.
        /// </summary>
        public bool IsOpen
        {
            get => GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }
        public string Message
        {
            get => GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }
        public string ConfirmText
        {
            get => GetValue(ConfirmTextProperty);
            set => SetValue(ConfirmTextProperty, value);
        }
        public string CancelText
        {
            get => GetValue(CancelTextProperty);
            set => SetValue(CancelTextProperty, value);
        }

        /// <summary>
        /// This class only stores the commands and never invokes them.
        /// </summary>
        public ICommand ConfirmCommand
        {
            get => GetValue(ConfirmCommandProperty);
            set => SetValue(ConfirmCommandProperty, value);
        }
        public ICommand CancelCommand
        {
            get => GetValue(CancelCommandProperty);
            set => SetValue(CancelCommandProperty, value);
        }
        public bool IsDestructive
        {
            get => GetValue(IsDestructiveProperty);
            set => SetValue(IsDestructiveProperty, value);
        }

        /// <summary>
        /// None of these registrations gives a default. The bool properties therefore start false,
        /// and the string and command properties start null.
        /// </summary>
        public static readonly StyledProperty<bool> IsOpenProperty =
           AvaloniaProperty.Register<ConfirmBar, bool>(nameof(IsOpen));
        public static readonly StyledProperty<string> MessageProperty =
            AvaloniaProperty.Register<ConfirmBar, string>(nameof(Message));
        public static readonly StyledProperty<string> ConfirmTextProperty =
            AvaloniaProperty.Register<ConfirmBar, string>(nameof(ConfirmText));
        public static readonly StyledProperty<string> CancelTextProperty =
            AvaloniaProperty.Register<ConfirmBar, string>(nameof(CancelText));
        public static readonly StyledProperty<ICommand> ConfirmCommandProperty =
            AvaloniaProperty.Register<ConfirmBar, ICommand>(nameof(ConfirmCommand));
        public static readonly StyledProperty<ICommand> CancelCommandProperty =
            AvaloniaProperty.Register<ConfirmBar, ICommand>(nameof(CancelCommand));
        public static readonly StyledProperty<bool> IsDestructiveProperty =
            AvaloniaProperty.Register<ConfirmBar, bool>(nameof(IsDestructive));

        public ConfirmBar()
        {
            InitializeComponent();
            // The bar is hidden here because OnPropertyChanged runs only on a change, and IsOpen's
            // default of false never raises one.
            IsVisible = false;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            
            if (change.Property == IsOpenProperty)
            {
                // Setting IsOpen to true shows the bar, and setting it back to false hides it
                // again.
                IsVisible = change.GetNewValue<bool>();
            }
            else if (change.Property == IsDestructiveProperty)
            {
                // Classes.Set adds the class for true and removes it for false, so turning
                // IsDestructive off again clears the destructive style.
                ConfirmButton.Classes.Set("destructive", change.GetNewValue<bool>());
            }
        }
    }
}
