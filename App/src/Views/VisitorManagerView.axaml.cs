/*
 * Builds the visitor manager screen's control tree in code and wires its bindings, with no XAML
 * parse at runtime. BuildVisitorView creates a root Panel holding a three-row Grid (error banner,
 * loading line, tab strip) with a circular add button layered over it. AddVisitorTab is called
 * once per tab to build a list and an empty-state panel. PropertyBinding, BindCompiled and
 * BindResource turn single property paths and resource keys into bindings. Every Push/BeginInit is
 * matched by a Pop/EndInit in reverse order, so the context's parent stack always points at the
 * control being built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class VisitorManagerView : UserControl
{
    /// <summary>
    /// Populates an already-constructed view; the context carries the service provider, the
    /// resource URI and the parent stack that the markup extensions below read from.
    /// </summary>
    private static unsafe void BuildVisitorView(IServiceProvider serviceProvider, VisitorManagerView view)
    {
        var context = new XamlIlContext.Context<VisitorManagerView>(serviceProvider, new object[] { CompiledAvaloniaXaml.Bindings.SharedInstanceHolder.Singleton }, "avares://App/Views/VisitorManagerView.axaml");
        context.RootObject = view;
        context.IntermediateRoot = view;
        // BeginInit on each control holds off initialization until its EndInit, which is only
        // called after its children and bindings are in place.
        view.BeginInit();
        // The parent stack must mirror the tree being built, since resource lookups use it as
        // their scope.
        context.PushParent(view);
        // A dynamic resource binding re-reads the brush when the resource changes, unlike a
        // one-time lookup.
        BindResource(context, view, TemplatedControl.BackgroundProperty, "BackgroundSecondaryBrush");
        ((ResourceDictionary)view.Resources).AddDeferred("Base64ToImage", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((IntPtr)(delegate*<IServiceProvider, object>)(&ViewBuildClosure.Build_1), context));

        // The root Panel stacks its children in the same cell, so the add button host added later
        // draws over the grid.
        Panel root = new Panel();
        root.BeginInit();
        view.Content = root;
        context.PushParent(root);

        Grid grid = new Grid();
        grid.BeginInit();
        root.Children.Add(grid);
        context.PushParent(grid);
        // The banner and loading rows take their natural height; the star row gives the tabs all
        // remaining space.
        grid.RowDefinitions = new RowDefinitions
        {
            new RowDefinition(0, GridUnitType.Auto),
            new RowDefinition(0, GridUnitType.Auto),
            new RowDefinition(1, GridUnitType.Star)
        };

        Border errorBanner = new Border();
        errorBanner.BeginInit();
        grid.Children.Add(errorBanner);
        context.PushParent(errorBanner);
        Grid.SetRow(errorBanner, 0);
        BindResource(context, errorBanner, Border.BackgroundProperty, "ErrorBannerBackgroundBrush");
        errorBanner.CornerRadius = new CornerRadius(10);
        errorBanner.Padding = new Thickness(10, 8, 10, 8);
        // The margin keeps the banner off the sides by 16 and leaves 8 below before the next row.
        errorBanner.Margin = new Thickness(16, 0, 16, 8);
        // The banner shows only when the bound string is neither null nor empty, so clearing the
        // message hides it.
        CompiledBindingExtension errorVisible = PropertyBinding(XamlIlHelpers.vcc());
        errorVisible.Converter = StringConverters.IsNotNullOrEmpty;
        BindCompiled(context, errorBanner, Visual.IsVisibleProperty, errorVisible);

        TextBlock errorText = new TextBlock();
        errorText.BeginInit();
        errorBanner.Child = errorText;
        context.PushParent(errorText);
        // Text and visibility use the same property path, so the banner is visible exactly when
        // there is text to show.
        BindCompiled(context, errorText, TextBlock.TextProperty, PropertyBinding(XamlIlHelpers.vcc()));
        BindResource(context, errorText, TextBlock.ForegroundProperty, "ErrorBannerForegroundBrush");
        errorText.FontSize = 13;
        errorText.TextWrapping = TextWrapping.Wrap;
        context.PopParent();
        errorText.EndInit();
        context.PopParent();
        errorBanner.EndInit();

        TextBlock loadingText = new TextBlock();
        loadingText.BeginInit();
        grid.Children.Add(loadingText);
        context.PushParent(loadingText);
        Grid.SetRow(loadingText, 1);
        // The caption is fixed; only its visibility follows the bound property.
        loadingText.Text = "Loading visitors...";
        BindResource(context, loadingText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        loadingText.Margin = new Thickness(0, 0, 0, 6);
        BindCompiled(context, loadingText, Visual.IsVisibleProperty, PropertyBinding(XamlIlHelpers.vcf()));
        context.PopParent();
        loadingText.EndInit();

        // Tabs fill the star row, so they shrink rather than overlap when the banner or loading
        // line appears.
        TabControl tabs = new TabControl();
        tabs.BeginInit();
        grid.Children.Add(tabs);
        context.PushParent(tabs);
        Grid.SetRow(tabs, 2);
        // Selected tab is tied to a source property rather than kept only in the control.
        BindCompiled(context, tabs, SelectingItemsControl.SelectedIndexProperty, PropertyBinding(XamlIlHelpers.vci()));
        // Each call adds one tab in order, so tab index 0 is Pre-Registered, 1 Checked In and 2
        // All; only this tab passes a hint line.
        AddVisitorTab(context, tabs, "Pre-Registered", &ViewBuildClosure.BuildView, (MaterialIconKind)48, "No pre-registered visitors", "Tap + to register a new visitor");
        AddVisitorTab(context, tabs, "Checked In", &ViewBuildClosure.BuildContent, (MaterialIconKind)41, "No checked-in visitors", null);
        AddVisitorTab(context, tabs, "All", &ViewBuildClosure.BuildContent2, (MaterialIconKind)70, "No visitors", null);
        context.PopParent();
        tabs.EndInit();
        context.PopParent();
        grid.EndInit();

        // The host exists to give the round button a shadow; its corner radius matches the button
        // so the shadow follows the circle.
        Border addButtonHost = new Border();
        addButtonHost.BeginInit();
        root.Children.Add(addButtonHost);
        context.PushParent(addButtonHost);
        // Bottom-right alignment with margins of 24 pins the button 24 units in from that corner
        // of the root panel.
        addButtonHost.HorizontalAlignment = HorizontalAlignment.Right;
        addButtonHost.VerticalAlignment = VerticalAlignment.Bottom;
        addButtonHost.Margin = new Thickness(0, 0, 24, 24);
        addButtonHost.CornerRadius = new CornerRadius(28);
        BindResource(context, addButtonHost, Border.BoxShadowProperty, "FloatingActionShadow");

        Button addButton = new Button();
        addButton.BeginInit();
        addButtonHost.Child = addButton;
        context.PushParent(addButton);
        BindCompiled(context, addButton, Button.CommandProperty, PropertyBinding(XamlIlHelpers.vdu()));
        addButton.Classes.Add("primary");
        addButton.Width = 56;
        addButton.Height = 56;
        // A radius of 28 on a 56 by 56 button makes it a full circle.
        addButton.CornerRadius = new CornerRadius(28);
        addButton.Padding = new Thickness(0);
        addButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        addButton.VerticalContentAlignment = VerticalAlignment.Center;

        MaterialIcon addIcon = new MaterialIcon();
        addIcon.BeginInit();
        addButton.Content = addIcon;
        addIcon.Kind = (MaterialIconKind)5344;
        addIcon.Width = 24;
        addIcon.Height = 24;
        addIcon.EndInit();
        context.PopParent();
        addButton.EndInit();
        context.PopParent();
        addButtonHost.EndInit();
        context.PopParent();
        root.EndInit();
        context.PopParent();
        // EndInit runs innermost-first for the whole tree, matching the BeginInit order above.
        view.EndInit();

        // Names registered while building are attached to the view, and Complete marks the scope
        // as finished.
        NameScope.SetNameScope(view, context.AvaloniaNameScope);
        context.AvaloniaNameScope.Complete();
    }

    /// <summary>
    /// Adds one TabItem with a list and an empty-state panel overlaid in a Panel; the caller
    /// supplies the item template builder, icon and texts, and the context's parent stack must
    /// already point at the tab control.
    /// </summary>
    private static unsafe void AddVisitorTab(XamlIlContext.Context<VisitorManagerView> context, TabControl tabs, string header, delegate*<IServiceProvider, object> itemTemplateBuilder, MaterialIconKind emptyIconKind, string emptyText, string emptyHint)
    {
        TabItem tab = new TabItem();
        tab.BeginInit();
        tabs.Items.Add(tab);
        context.PushParent(tab);
        tab.Header = header;

        Panel content = new Panel();
        content.BeginInit();
        tab.Content = content;
        context.PushParent(content);
        content.Margin = new Thickness(0, 8, 0, 0);

        ItemsControl list = new ItemsControl();
        list.BeginInit();
        content.Children.Add(list);
        context.PushParent(list);
        // This ItemsSource path is built anew on each call and is also the first step of the
        // empty-state path below.
        BindCompiled(context, list, ItemsControl.ItemsSourceProperty, PropertyBinding(XamlIlHelpers.vck()));
        // The template is pushed as a parent while its content factory is created, so resources
        // referenced inside item views resolve through it.
        DataTemplate itemTemplate = new DataTemplate();
        context.PushParent(itemTemplate);
        itemTemplate.DataType = typeof(global::App.Models.VisitorProfile);
        // The factory is deferred: a fresh control tree is built from the builder each time an
        // item is shown, not once here.
        itemTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((IntPtr)itemTemplateBuilder, context);
        context.PopParent();
        list.ItemTemplate = itemTemplate;
        context.PopParent();
        list.EndInit();

        StackPanel emptyState = new StackPanel();
        emptyState.BeginInit();
        content.Children.Add(emptyState);
        context.PushParent(emptyState);
        // Path first follows the items property, then a property on that value, and negates the
        // result, so the empty state appears when that nested value is false.
        CompiledBindingExtension emptyVisible = new CompiledBindingExtension(new CompiledBindingPathBuilder()
            .Not()
            .Property(XamlIlHelpers.vck(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
            .Property(XamlIlHelpers.vds(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
            .Build());
        BindCompiled(context, emptyState, Visual.IsVisibleProperty, emptyVisible);
        emptyState.VerticalAlignment = VerticalAlignment.Center;
        emptyState.HorizontalAlignment = HorizontalAlignment.Center;
        emptyState.Spacing = 4;

        MaterialIcon icon = new MaterialIcon();
        icon.BeginInit();
        emptyState.Children.Add(icon);
        context.PushParent(icon);
        icon.Kind = emptyIconKind;
        icon.Width = 40;
        icon.Height = 40;
        BindResource(context, icon, TemplatedControl.ForegroundProperty, "TextSecondaryBrush");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        context.PopParent();
        icon.EndInit();

        TextBlock message = new TextBlock();
        message.BeginInit();
        emptyState.Children.Add(message);
        context.PushParent(message);
        message.Text = emptyText;
        message.FontSize = 14;
        BindResource(context, message, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        message.HorizontalAlignment = HorizontalAlignment.Center;
        context.PopParent();
        message.EndInit();

        // A null hint adds no third line, so the Checked In and All tabs show only icon and
        // message.
        if (emptyHint != null)
        {
            TextBlock hint = new TextBlock();
            hint.BeginInit();
            emptyState.Children.Add(hint);
            context.PushParent(hint);
            hint.Text = emptyHint;
            hint.FontSize = 12;
            BindResource(context, hint, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            hint.HorizontalAlignment = HorizontalAlignment.Center;
            // Lower opacity sets the hint below the main message visually.
            hint.Opacity = 0.6;
            context.PopParent();
            hint.EndInit();
        }

        // Pops are in reverse push order: empty state, content panel, then tab.
        context.PopParent();
        emptyState.EndInit();
        context.PopParent();
        content.EndInit();
        context.PopParent();
        tab.EndInit();
    }

    /// <summary>
    /// Wraps one property step into a compiled binding whose accessor listens for property-change
    /// notifications on the source.
    /// </summary>
    private static CompiledBindingExtension PropertyBinding(IPropertyInfo property)
    {
        return new CompiledBindingExtension(new CompiledBindingPathBuilder()
            .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
            .Build());
    }

    /// <summary>
    /// Turns a resource key into a binding on the target, re-evaluated when the resource changes.
    /// </summary>
    private static void BindResource(XamlIlContext.Context<VisitorManagerView> context, AvaloniaObject target, AvaloniaProperty property, string resourceKey)
    {
        DynamicResourceExtension extension = new DynamicResourceExtension(resourceKey);
        // The extension reads the target property from the context while providing its value, so
        // it must be set first.
        context.ProvideTargetProperty = property;
        BindingBase binding = extension.ProvideValue(context);
        // Cleared right after so a later call cannot see a stale target property.
        context.ProvideTargetProperty = null;
        target.Bind(property, binding);
    }

    /// <summary>
    /// Same set-provide-clear sequence as BindResource, but for compiled bindings built from
    /// property paths.
    /// </summary>
    private static void BindCompiled(XamlIlContext.Context<VisitorManagerView> context, AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension extension)
    {
        context.ProvideTargetProperty = property;
        CompiledBinding binding = extension.ProvideValue(context);
        context.ProvideTargetProperty = null;
        target.Bind(property, binding);
    }
}
