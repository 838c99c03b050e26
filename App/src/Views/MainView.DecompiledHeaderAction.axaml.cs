/*
 * Builds the control tree for a header action on MainView in code: a horizontal StackPanel root,
 * and a button whose command, visibility, "destructive" style class, tooltip, icon and busy state
 * come from compiled bindings on property-changed notifications. Each builder starts from
 * CreateContext, which links the markup context to the MainView root taken from the service
 * provider, so bindings and dynamic resources resolve against it. BuildButtonTree pushes each
 * element onto the context's parent stack before providing its bindings and pops it before
 * EndInit. The icon and progress bar read the same busy flag with opposite polarity, so they swap
 * places as it changes.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media.Immutable;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// When buildAction is set, it runs instead of the default build and nothing else is built.
    /// Otherwise the tree is built with a new root service provider.
    /// </summary>
    private static void InitializeComponent4(MainView view)
    {
        if (buildAction != null)
        {
            buildAction(view);
            return;
        }
        BuildComponentTree(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
    }

    private partial class MainViewBuilder
    {
        /// <summary>
        /// Returns a horizontal StackPanel with no children. Orientation is set between BeginInit
        /// and EndInit, so the panel finishes initializing with its property already in place.
        /// </summary>
        public static object BuildRootStack(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            context.IntermediateRoot = new StackPanel();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            ((StackPanel)root).Orientation = Orientation.Horizontal;
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Each builder creates its own context. The array holds the binding source singleton, and
        /// the string is the resource URI of the view. RootObject stays unset when there is no
        /// service provider or it has no IRootObjectProvider.
        /// </summary>
        public static CompiledAvaloniaXaml.XamlIlContext.Context<MainView> CreateContext(IServiceProvider serviceProvider)
        {
            var context = new CompiledAvaloniaXaml.XamlIlContext.Context<MainView>(
                serviceProvider,
                new object[] { CompiledAvaloniaXaml.Bindings.SingletonSource.Singleton },
                "avares://App/Views/MainView.axaml");
            if (serviceProvider != null)
            {
                object rootProvider = serviceProvider.GetService(typeof(IRootObjectProvider));
                if (rootProvider != null)
                {
                    context.RootObject = (MainView)((IRootObjectProvider)rootProvider).RootObject;
                }
            }
            return context;
        }

        /// <summary>
        /// Builds the button and its children in nesting order: button, then a panel, then the icon
        /// and the progress bar inside the panel.
        /// </summary>
        public static object BuildButtonTree(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Button();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            var button = (Button)root;
            // Makes the button the current parent while its own bindings are provided. The last
            // PopParent below removes it again.
            context.PushParent(button);

            var commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.HeaderActionCommandPropertyInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // The target property is set only around ProvideValue and cleared afterwards, so the
            // next markup extension never sees a stale target. The same set, provide and clear
            // steps repeat for every binding and resource below.
            context.ProvideTargetProperty = Button.CommandProperty;
            var providedCommandBinding = commandBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            button.Bind(Button.CommandProperty, providedCommandBinding, null);

            var visibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.HeaderActionIsVisiblePropertyInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = Avalonia.Visual.IsVisibleProperty;
            var providedVisibleBinding = visibleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            button.Bind(Avalonia.Visual.IsVisibleProperty, providedVisibleBinding, null);

            var destructiveBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.IsDestructivePropertyInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // A style class has no AvaloniaProperty, so the target is given as a "class:" string.
            // BindClass then adds or removes "destructive" as the bound flag turns true or false.
            context.ProvideTargetProperty = "class:destructive";
            var providedDestructiveBinding = destructiveBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            button.BindClass("destructive", providedDestructiveBinding, null);

            var toolTipBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.ToolTipPropertyInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = ToolTip.TipProperty;
            var providedToolTipBinding = toolTipBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            button.Bind(ToolTip.TipProperty, providedToolTipBinding, null);

            // Keeps the tooltip working when the bound command disables the button.
            ToolTip.SetShowOnDisabled(button, true);
            button.Background = new ImmutableSolidColorBrush(16777215u);
            button.BorderThickness = new Avalonia.Thickness(0, 0, 0, 0);

            // A dynamic resource keeps tracking its key, so replacing NavInactiveForegroundBrush,
            // for example on a theme change, updates the foreground without rebuilding the button.
            var foregroundResource = new DynamicResourceExtension((object)"NavInactiveForegroundBrush");
            context.ProvideTargetProperty = TemplatedControl.ForegroundProperty;
            var providedForeground = foregroundResource.ProvideValue(context);
            context.ProvideTargetProperty = null;
            button.Bind(TemplatedControl.ForegroundProperty, providedForeground, null);

            button.Padding = new Avalonia.Thickness(0, 0, 0, 0);
            // The fixed 48 by 56 size, zero padding and centred content leave the icon or spinner
            // in the middle of the button.
            button.Width = 48;
            button.Height = 56;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            button.Cursor = new Cursor(StandardCursorType.Hand);

            var panel = new Panel();
            ((ISupportInitialize)panel).BeginInit();
            // A Panel stacks its children in the same space, so the icon and the progress bar
            // occupy one spot and visibility alone decides which one shows.
            button.Content = panel;
            context.PushParent(panel);

            var icon = new MaterialIcon();
            ((ISupportInitialize)icon).BeginInit();
            panel.Children.Add(icon);
            context.PushParent(icon);

            var iconBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.IconPropertyInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = MaterialIcon.KindProperty;
            var providedIconBinding = iconBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            icon.Bind(MaterialIcon.KindProperty, providedIconBinding, null);
            icon.Width = 22;
            icon.Height = 22;

            // Not() inverts the busy flag. When busy is true, the icon's IsVisible becomes false,
            // and the progress bar below, bound to the same flag without Not, becomes visible.
            // When busy is false, the reverse happens.
            var iconVisibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Not()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.HeaderActionIsBusyPropertyInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = Avalonia.Visual.IsVisibleProperty;
            var providedIconVisibleBinding = iconVisibleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            icon.Bind(Avalonia.Visual.IsVisibleProperty, providedIconVisibleBinding, null);
            // The icon is popped before EndInit so the panel is the current parent again when the
            // progress bar is added.
            context.PopParent();
            ((ISupportInitialize)icon).EndInit();

            var progressBar = new ProgressBar();
            ((ISupportInitialize)progressBar).BeginInit();
            panel.Children.Add(progressBar);
            context.PushParent(progressBar);
            // An indeterminate bar only animates and shows no value, so it serves purely as a busy
            // indicator.
            progressBar.IsIndeterminate = true;

            var busyBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.HeaderActionIsBusyPropertyInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = Avalonia.Visual.IsVisibleProperty;
            var providedBusyBinding = busyBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            progressBar.Bind(Avalonia.Visual.IsVisibleProperty, providedBusyBinding, null);
            // Sized 18 by 18, against the icon's 22 by 22, inside the same button.
            progressBar.Width = 18;
            progressBar.Height = 18;

            var progressForeground = new DynamicResourceExtension((object)"PrimaryBrush");
            context.ProvideTargetProperty = TemplatedControl.ForegroundProperty;
            var providedProgressForeground = progressForeground.ProvideValue(context);
            context.ProvideTargetProperty = null;
            progressBar.Bind(TemplatedControl.ForegroundProperty, providedProgressForeground, null);
            context.PopParent();
            ((ISupportInitialize)progressBar).EndInit();

            // Pops the panel and then the button, the reverse of the order they were pushed, so
            // the context's parent stack ends as it began.
            context.PopParent();
            ((ISupportInitialize)panel).EndInit();
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            // The returned object is the Button itself, not the panel, with all bindings attached
            // and initialization finished.
            return root;
        }
    }
}
