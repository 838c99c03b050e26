/*
 * Provides a delete-confirmation overlay control whose title, message, error text, button labels,
 * busy flag and confirm/cancel commands are styled properties that callers can set or bind. This
 * class does not act on most of them; it only stores them. The one piece of logic is that the
 * control's visibility follows IsOpen, and the control starts hidden.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Windows.Input;

namespace App.Views
{
    public partial class DeleteConfirmOverlay : UserControl
    {
        /// <summary>
        /// IsOpen defaults to false, which matches the hidden state the constructor sets; it is the
        /// only property this class reacts to.
        /// </summary>
        public static readonly StyledProperty<bool> IsOpenProperty =
            AvaloniaProperty.Register<DeleteConfirmOverlay, bool>(nameof(IsOpen));

        /// <summary>
        /// Title and ConfirmText default to "Delete", while Message, ErrorMessage and CancelText
        /// default to null.
        /// </summary>
        public static readonly StyledProperty<string?> TitleProperty =
            AvaloniaProperty.Register<DeleteConfirmOverlay, string?>(nameof(Title), defaultValue: "Delete");

        public static readonly StyledProperty<string?> MessageProperty =
            AvaloniaProperty.Register<DeleteConfirmOverlay, string?>(nameof(Message));

        public static readonly StyledProperty<string?> ErrorMessageProperty =
            AvaloniaProperty.Register<DeleteConfirmOverlay, string?>(nameof(ErrorMessage));

        public static readonly StyledProperty<string?> ConfirmTextProperty =
            AvaloniaProperty.Register<DeleteConfirmOverlay, string?>(nameof(ConfirmText), defaultValue: "Delete");

        public static readonly StyledProperty<string?> CancelTextProperty =
            AvaloniaProperty.Register<DeleteConfirmOverlay, string?>(nameof(CancelText));

        /// <summary>
        /// IsBusy is only stored; no code in this class reads it.
        /// </summary>
        public static readonly StyledProperty<bool> IsBusyProperty =
            AvaloniaProperty.Register<DeleteConfirmOverlay, bool>(nameof(IsBusy));

        /// <summary>
        /// Neither command is executed here; the class only holds them for bindings.
        /// </summary>
        public static readonly StyledProperty<ICommand?> ConfirmCommandProperty =
            AvaloniaProperty.Register<DeleteConfirmOverlay, ICommand?>(nameof(ConfirmCommand));

        public static readonly StyledProperty<ICommand?> CancelCommandProperty =
            AvaloniaProperty.Register<DeleteConfirmOverlay, ICommand?>(nameof(CancelCommand));

        public bool IsOpen
        {
            get => GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public string? Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string? Message
        {
            get => GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public string? ErrorMessage
        {
            get => GetValue(ErrorMessageProperty);
            set => SetValue(ErrorMessageProperty, value);
        }

        public string? ConfirmText
        {
            get => GetValue(ConfirmTextProperty);
            set => SetValue(ConfirmTextProperty, value);
        }

        public string? CancelText
        {
            get => GetValue(CancelTextProperty);
            set => SetValue(CancelTextProperty, value);
        }

        public bool IsBusy
        {
            get => GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public ICommand? ConfirmCommand
        {
            get => GetValue(ConfirmCommandProperty);
            set => SetValue(ConfirmCommandProperty, value);
        }

        public ICommand? CancelCommand
        {
            get => GetValue(CancelCommandProperty);
            set => SetValue(CancelCommandProperty, value);
        }

        public DeleteConfirmOverlay()
        {
            InitializeComponent();
            // Hidden explicitly because IsOpen starts false without raising a change, so
            // OnPropertyChanged never runs for that default and the control would otherwise stay
            // visible.
            IsVisible = false;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // IsOpen drives IsVisible in one direction only: setting IsVisible directly does not
            // update IsOpen, so the two can disagree.
            if (change.Property == IsOpenProperty)
                IsVisible = change.GetNewValue<bool>();
        }
    }
}
