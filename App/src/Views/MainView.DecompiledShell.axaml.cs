/*
 * Builds the whole main shell in code. It creates a header with navigation, title and action
 * buttons, and a body with a sidebar, a banner and the current page. Over these it layers a
 * slide-in drawer, an NFC scan card and a notification banner. BuildComponentTree first adds
 * nav-item styles to the view, then nests grids and panels under one root Panel, where later
 * children draw above earlier ones. Colours, radii and spacing come from dynamic resource keys
 * through Resource, and visibility and text come from bindings against the inherited DataContext,
 * so theme or view-model changes update the tree without rebuilding it. CreateNavigationPane runs
 * twice so the sidebar and the drawer each own a separate copy of the same pane.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using App.Helpers;
using App.Localization;
using App.Models;
using App.Navigation;
using App.Services;
using App.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Fills the given view in place: it adds entries to view.Styles and replaces view.Content. A
    /// second call on the same view would append a duplicate set of styles. serviceProvider is not
    /// used directly here; it is handed on to the item templates and to the localized texts built
    /// in CreateNavigationPane.
    /// </summary>
    private static void BuildComponentTree(IServiceProvider serviceProvider, MainView view)
    {
        // A dynamic resource rather than a fixed brush, so swapping theme dictionaries repaints
        // the background.
        view.Bind(TemplatedControl.BackgroundProperty, Resource("WorkspaceBackgroundBrush"));

        // Base selector for Buttons with the "nav-item" class. Hover and selected are derived by
        // appending classes: ":pointerover" is a pseudo-class, while "selected" is a plain style
        // class that the item buttons must carry themselves.
        var navItem = Selectors.OfType(null, typeof(Button)).Class("nav-item");
        var navItemHover = navItem.Class(":pointerover");
        var navItemSelected = navItem.Class("selected");

        view.Styles.Add(CreateStyle(navItemHover, TemplatedControl.BackgroundProperty, "NavHoverBackgroundBrush"));
        view.Styles.Add(CreateStyle(navItemHover.Descendant().OfType(typeof(MaterialIcon)), TemplatedControl.ForegroundProperty, "NavHoverIconBrush"));
        view.Styles.Add(CreateStyle(navItemHover.Descendant().OfType(typeof(TextBlock)), TextBlock.ForegroundProperty, "NavHoverForegroundBrush"));
        view.Styles.Add(CreateStyle(navItemSelected, TemplatedControl.BackgroundProperty, "NavSelectedBackgroundBrush"));
        view.Styles.Add(CreateStyle(navItemSelected.Class(":pointerover"), TemplatedControl.BackgroundProperty, "NavSelectedHoverBackgroundBrush"));
        view.Styles.Add(CreateStyle(navItemSelected.Class(":pressed"), TemplatedControl.BackgroundProperty, "NavSelectedPressedBackgroundBrush"));
        view.Styles.Add(CreateStyle(navItemSelected.Descendant().OfType(typeof(MaterialIcon)), TemplatedControl.ForegroundProperty, "NavSelectedForegroundBrush"));
        view.Styles.Add(CreateStyle(navItemSelected.Descendant().OfType(typeof(TextBlock)), TextBlock.ForegroundProperty, "NavSelectedForegroundBrush"));
        // Template() reaches into the Button's control template. This shadow applies only if that
        // template contains a ContentPresenter named PART_ContentPresenter.
        view.Styles.Add(CreateStyle(navItemSelected.Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter"), ContentPresenter.BoxShadowProperty, "NavSelectedShadow"));
        // Matches the sign-out buttons built in CreateNavigationPane. Both the sidebar copy and
        // the drawer copy sit under this view, so both pick up this style.
        view.Styles.Add(CreateStyle(Selectors.OfType(null, typeof(Button)).Class("sign-out").Class(":pointerover"), TemplatedControl.BackgroundProperty, "SignOutHoverBackgroundBrush"));

        // A plain Panel stacks its children in the same area. The add order below sets the
        // z-order: the shell first, then the drawer layer, then the NFC overlay, with the
        // notification banner on top.
        var rootPanel = new Panel();
        view.Content = rootPanel;

        // Shell: header row and body row
        var shellGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        rootPanel.Children.Add(shellGrid);

        // The 56-pixel height matches the first header column, so the leading slot is square.
        var header = new Border { Height = 56, BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(header, 0);
        header.Bind(Border.BackgroundProperty, Resource("HeaderBackgroundBrush"));
        header.Bind(Border.BorderBrushProperty, Resource("SectionBorderBrush"));
        // The shell row is Auto, so hiding the header collapses that row to zero and gives the
        // body the full height.
        header.Bind(Visual.IsVisibleProperty, new Binding("IsHeaderVisible"));
        shellGrid.Children.Add(header);

        // A fixed leading slot, a star column for the title, and a trailing column sized to its
        // content. The title centres within the star column only, so a wider trailing area shifts
        // it left.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("56,*,Auto") };
        header.Child = headerGrid;

        // The menu and back buttons share this cell. Their visibility bindings decide which one
        // shows, and if both are visible, the back button draws above, because it is added later.
        var leadingPanel = new Panel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(leadingPanel, 0);
        headerGrid.Children.Add(leadingPanel);

        var menuButton = CreateHeaderButton("Navigation.OpenDrawerCommand", 40, "Open navigation", MaterialIconKind.Menu, 20);
        menuButton.Bind(Visual.IsVisibleProperty, new Binding("ShowDrawerButton"));
        leadingPanel.Children.Add(menuButton);

        var backButton = CreateHeaderButton("Navigation.GoBackCommand", 40, "Go back", MaterialIconKind.ArrowLeft, 20);
        // The leading "!" is Avalonia's binding negation, so the back button shows only off the
        // root page.
        backButton.Bind(Visual.IsVisibleProperty, new Binding("!IsRootPage"));
        leadingPanel.Children.Add(backButton);

        var titlePanel = new Panel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titlePanel, 1);
        headerGrid.Children.Add(titlePanel);

        // The logo and the title share the centre cell and are bound to IsRootPage and its
        // negation. Exactly one of them shows.
        var logoImage = new Image
        {
            MaxHeight = 28,
            MaxWidth = 140,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        logoImage.Bind(Image.SourceProperty, new Binding("LogoImage"));
        logoImage.Bind(Visual.IsVisibleProperty, new Binding("IsRootPage"));
        titlePanel.Children.Add(logoImage);

        var titleText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // CharacterEllipsis trims long titles to fit the star column instead of overflowing.
        titleText.Bind(TextBlock.TextProperty, new Binding("Navigation.CurrentTitle"));
        titleText.Bind(Visual.IsVisibleProperty, new Binding("!IsRootPage"));
        titleText.Bind(TextBlock.ForegroundProperty, Resource("TextBrush"));
        titlePanel.Children.Add(titleText);

        var trailingPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(trailingPanel, 2);
        headerGrid.Children.Add(trailingPanel);

        var autoSaveStatus = new AutoSaveStatusView { Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        // Binding DataContext to a sub-object makes the status view's own bindings resolve against
        // AutoSaveStatus, not against the shell's view-model.
        autoSaveStatus.Bind(DataContextProperty, new Binding("AutoSaveStatus"));
        trailingPanel.Children.Add(autoSaveStatus);

        // Each lambda runs whenever the ItemsControl needs a panel or a new item container, so
        // every realized HeaderAction gets a fresh control tree with the action as its
        // DataContext. The casts throw if a builder returns a different type.
        var headerActions = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => (Panel)MainViewBuilder.Build_1(serviceProvider)),
            ItemTemplate = new FuncDataTemplate<HeaderAction>((_, _) => (Control)MainViewBuilder.Build_2(serviceProvider))
        };
        headerActions.Bind(ItemsControl.ItemsSourceProperty, new Binding("HeaderActions"));
        // This style sits in the ItemsControl's own Styles, so only "destructive" buttons inside
        // the header actions turn ErrorBrush.
        headerActions.Styles.Add(CreateStyle(Selectors.OfType(null, typeof(Button)).Class("destructive"), TemplatedControl.ForegroundProperty, "ErrorBrush"));
        trailingPanel.Children.Add(headerActions);

        // A larger 56 button with a 22 icon. Its command path is the same one the overlay's retry
        // button binds.
        var nfcButton = CreateHeaderButton("Nfc.ScanCommand", 56, "Scan NFC tag", MaterialIconKind.CellphoneNfc, 22);
        nfcButton.Cursor = new Cursor(StandardCursorType.Hand);
        trailingPanel.Children.Add(nfcButton);

        // Body: sidebar and page content
        var bodyGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // In the body grid, the sidebar column is Auto. When IsSidebarVisible is false the column
        // takes no width and the page fills the row.
        Grid.SetRow(bodyGrid, 1);
        shellGrid.Children.Add(bodyGrid);

        var sidebar = new Border { Width = 280, BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(sidebar, 0);
        sidebar.Bind(Border.BackgroundProperty, Resource("SidebarBackgroundBrush"));
        sidebar.Bind(Border.BorderBrushProperty, Resource("SidebarBorderBrush"));
        sidebar.Bind(Visual.IsVisibleProperty, new Binding("IsSidebarVisible"));
        // The sidebar and the drawer differ only in the nav-item builder passed here. Each method
        // group converts to Func<IServiceProvider, object>.
        sidebar.Child = CreateNavigationPane(serviceProvider, MainViewBuilder.BuildView);
        bodyGrid.Children.Add(sidebar);

        // The invitation banner row is Auto, so it takes only its own height and the page gets the
        // remainder.
        var contentGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumn(contentGrid, 1);
        bodyGrid.Children.Add(contentGrid);

        var invitationBanner = new PendingInvitationBannerView();
        Grid.SetRow(invitationBanner, 0);
        invitationBanner.Bind(DataContextProperty, new Binding("PendingInvitationBanner"));
        contentGrid.Children.Add(invitationBanner);

        var pageHost = new ContentControl();
        Grid.SetRow(pageHost, 1);
        // The current page comes straight from the navigation object. A non-control value is shown
        // through whatever data template matches it.
        pageHost.Bind(ContentControl.ContentProperty, new Binding("Navigation.CurrentPage"));
        contentGrid.Children.Add(pageHost);

        // Slide-in navigation drawer
        var drawerPanel = new Panel();
        // One flag toggles the whole drawer layer, scrim and drawer together.
        drawerPanel.Bind(Visual.IsVisibleProperty, new Binding("Navigation.IsDrawerOpen"));
        rootPanel.Children.Add(drawerPanel);

        var drawerScrim = new Border();
        drawerScrim.Bind(Border.BackgroundProperty, Resource("MainDrawerScrimBrush"));
        // The scrim and the drawer are siblings, so taps inside the drawer do not bubble into the
        // scrim. Only taps on the uncovered scrim reach OnScrimTapped.
        drawerScrim.AddHandler((RoutedEvent)InputElement.TappedEvent, (Delegate)new EventHandler<RoutedEventArgs>(view.OnScrimTapped), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        drawerPanel.Children.Add(drawerScrim);

        // CornerRadius takes top-left, top-right, bottom-right and bottom-left, so only the right
        // corners are rounded, on the edge that faces the page. MaxWidth 280 matches the sidebar
        // width.
        var drawer = new Border
        {
            MaxWidth = 280,
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            ClipToBounds = true
        };
        drawer.Bind(Border.BackgroundProperty, Resource("DrawerSurfaceBrush"));
        drawer.Bind(Border.BoxShadowProperty, Resource("MainDrawerShadow"));
        drawer.Child = CreateNavigationPane(serviceProvider, MainViewBuilder.BuildContent);
        drawerPanel.Children.Add(drawer);

        // NFC scan overlay
        var nfcOverlay = new Panel();
        // Same layout as the drawer layer: a scrim with its own tap handler, and the card as its
        // sibling, so taps on the card stay off the scrim.
        nfcOverlay.Bind(Visual.IsVisibleProperty, new Binding("Nfc.IsOverlayVisible"));
        rootPanel.Children.Add(nfcOverlay);

        var nfcScrim = new Border();
        nfcScrim.Bind(Border.BackgroundProperty, Resource("MainNfcScrimBrush"));
        nfcScrim.AddHandler((RoutedEvent)InputElement.TappedEvent, (Delegate)new EventHandler<RoutedEventArgs>(view.OnNfcScrimTapped), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        nfcOverlay.Children.Add(nfcScrim);

        // Width 340 is below MaxWidth 360, so the card lays out at 340.
        var nfcCard = new Border
        {
            Width = 340,
            MaxWidth = 360,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true
        };
        nfcCard.Bind(Border.BackgroundProperty, Resource("CardBackgroundBrush"));
        // These resource keys must resolve to a CornerRadius and a Thickness, since they feed
        // CornerRadius and Padding.
        nfcCard.Bind(Border.CornerRadiusProperty, Resource("RadiusLarge"));
        nfcCard.Bind(Decorator.PaddingProperty, Resource("SpacingXLarge"));
        nfcCard.Bind(Border.BoxShadowProperty, Resource("MainNfcOverlayShadow"));
        nfcOverlay.Children.Add(nfcCard);

        var nfcContent = new StackPanel { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Stretch };
        nfcCard.Child = nfcContent;

        // A 64 square with a corner radius of 32, half its side, draws as a circle behind the
        // icon.
        var nfcIconBorder = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(32),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        nfcIconBorder.Bind(Border.BackgroundProperty, Resource("BackgroundSecondaryBrush"));
        var nfcIcon = CreateIcon(MaterialIconKind.CellphoneNfc, 32);
        nfcIcon.Bind(TemplatedControl.ForegroundProperty, Resource("PrimaryBrush"));
        nfcIcon.HorizontalAlignment = HorizontalAlignment.Center;
        nfcIcon.VerticalAlignment = VerticalAlignment.Center;
        nfcIconBorder.Child = nfcIcon;
        nfcContent.Children.Add(nfcIconBorder);

        var nfcTitle = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        nfcTitle.Bind(TextBlock.TextProperty, new Binding("Nfc.Title"));
        nfcTitle.Bind(TextBlock.ForegroundProperty, Resource("TextBrush"));
        nfcContent.Children.Add(nfcTitle);

        var nfcMessage = new TextBlock
        {
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        nfcMessage.Bind(TextBlock.TextProperty, new Binding("Nfc.Message"));
        nfcMessage.Bind(TextBlock.ForegroundProperty, Resource("TextSecondaryBrush"));
        nfcContent.Children.Add(nfcMessage);

        // Indeterminate mode animates without a value. It is shown only while Nfc.IsScanning is
        // true.
        var nfcProgress = new ProgressBar { IsIndeterminate = true, Height = 4 };
        nfcProgress.Bind(Visual.IsVisibleProperty, new Binding("Nfc.IsScanning"));
        nfcProgress.Bind(TemplatedControl.ForegroundProperty, Resource("PrimaryBrush"));
        nfcContent.Children.Add(nfcProgress);

        var nfcButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        nfcContent.Children.Add(nfcButtons);

        var retryButton = new Button
        {
            Content = "Try again",
            Height = 36,
            Padding = new Thickness(16, 0, 16, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            BorderThickness = new Thickness(0)
        };
        retryButton.Classes.Add("primary");
        // Retry reuses Nfc.ScanCommand from the header's NFC button. It appears only when
        // Nfc.CanRetry is true.
        retryButton.Bind(Button.CommandProperty, new Binding("Nfc.ScanCommand"));
        retryButton.Bind(Visual.IsVisibleProperty, new Binding("Nfc.CanRetry"));
        retryButton.Bind(TemplatedControl.CornerRadiusProperty, Resource("RadiusSmall"));
        nfcButtons.Children.Add(retryButton);

        var closeButton = new Button
        {
            Content = "Close",
            Height = 36,
            Padding = new Thickness(16, 0, 16, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            BorderThickness = new Thickness(1)
        };
        closeButton.Classes.Add("secondary");
        // Close stays visible in every state, so the card always has one button that is bound to
        // Nfc.CloseCommand.
        closeButton.Bind(Button.CommandProperty, new Binding("Nfc.CloseCommand"));
        closeButton.Bind(TemplatedControl.CornerRadiusProperty, Resource("RadiusSmall"));
        nfcButtons.Children.Add(closeButton);

        // Added last, so the banner draws above the drawer and the NFC overlay. It sits
        // bottom-centre with a 16 margin.
        var notificationBanner = new NotificationBannerView
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16)
        };
        notificationBanner.Bind(DataContextProperty, new Binding("NotificationBanner"));
        rootPanel.Children.Add(notificationBanner);

        // Attaches an empty name scope to the view and completes it at once. No control in this
        // tree is given a Name, so nothing is registered.
        var nameScope = new NameScope();
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds a fresh pane on every call, since a control can have only one parent, and the sidebar
    /// and the drawer each need their own. It has three rows: the profile header, the nav list or
    /// loading state sharing the star row, and the sign-out footer. Its bindings resolve against
    /// the DataContext inherited where the returned grid is placed.
    /// </summary>
    private static Grid CreateNavigationPane(IServiceProvider serviceProvider, Func<IServiceProvider, object> buildNavItem)
    {
        var paneGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        // Profile header
        var profileBorder = new Border { Padding = new Thickness(20, 16, 20, 16), BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(profileBorder, 0);
        profileBorder.Bind(Border.BorderBrushProperty, Resource("SidebarBorderBrush"));
        paneGrid.Children.Add(profileBorder);

        var profileGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        profileBorder.Child = profileGrid;

        // 48 square with radius 24, so the avatar is a circle. ClipToBounds keeps the square image
        // within it.
        var avatarBorder = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(24),
            Margin = new Thickness(0, 0, 12, 0),
            ClipToBounds = true
        };
        avatarBorder.Bind(Border.BackgroundProperty, Resource("PrimaryBrush"));
        profileGrid.Children.Add(avatarBorder);

        // Initials sit under the image in one Panel. When HasUserAvatar is false the image hides
        // and the initials show on PrimaryBrush.
        var avatarPanel = new Panel();
        avatarBorder.Child = avatarPanel;

        var initialsText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initialsText.Bind(TextBlock.TextProperty, new Binding("UserInitials"));
        initialsText.Bind(TextBlock.ForegroundProperty, Resource("TextOnPrimaryBrush"));
        avatarPanel.Children.Add(initialsText);

        var avatarImage = new Image { Stretch = Stretch.UniformToFill, Width = 48, Height = 48 };
        // The image is fed through the AvatarImage.SourceUrl attached property from UserAvatarUrl,
        // not through Image.Source.
        avatarImage.Bind(AvatarImage.SourceUrlProperty, new Binding("UserAvatarUrl"));
        avatarImage.Bind(Visual.IsVisibleProperty, new Binding("HasUserAvatar"));
        avatarPanel.Children.Add(avatarImage);

        var userPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(userPanel, 1);
        profileGrid.Children.Add(userPanel);

        var userNameText = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        userNameText.Bind(TextBlock.TextProperty, new Binding("UserDisplayName"));
        userNameText.Bind(TextBlock.ForegroundProperty, Resource("TextBrush"));
        userPanel.Children.Add(userNameText);

        var userEmailText = new TextBlock { FontSize = 12 };
        userEmailText.Bind(TextBlock.TextProperty, new Binding("UserEmail"));
        userEmailText.Bind(TextBlock.ForegroundProperty, Resource("TextSecondaryBrush"));
        userPanel.Children.Add(userEmailText);

        // Sends "myProfile" as the parameter of NavigateCommand. The transparent background and
        // zero padding make it read like a text link.
        var profileButton = new Button
        {
            CommandParameter = "myProfile",
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0)
        };
        profileButton.Bind(Button.CommandProperty, new Binding("NavigateCommand"));
        var profileButtonText = new TextBlock { FontSize = 12 };
        // The text comes from LocalizeExtension with the given key, resolved through
        // serviceProvider.
        profileButtonText.Bind(TextBlock.TextProperty, Localized(serviceProvider, "Shell_ViewProfile"));
        profileButtonText.Bind(TextBlock.ForegroundProperty, Resource("PrimaryBrush"));
        profileButton.Content = profileButtonText;
        userPanel.Children.Add(profileButton);

        // Navigation list
        var navScroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(navScroller, 1);
        // The nav list and the loading panel share row 1 and are bound to IsNavigationLoading and
        // its negation, so exactly one shows.
        navScroller.Bind(Visual.IsVisibleProperty, new Binding("!IsNavigationLoading"));
        paneGrid.Children.Add(navScroller);

        var navList = new ItemsControl
        {
            Margin = new Thickness(8),
            ItemTemplate = new FuncDataTemplate<NavItem>((_, _) => (Control)buildNavItem(serviceProvider))
        };
        navList.Bind(ItemsControl.ItemsSourceProperty, new Binding("NavItems"));
        navScroller.Content = navList;

        // Loading state
        var loadingPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8
        };
        Grid.SetRow(loadingPanel, 1);
        loadingPanel.Bind(Visual.IsVisibleProperty, new Binding("IsNavigationLoading"));
        paneGrid.Children.Add(loadingPanel);

        var loadingIcon = CreateIcon(MaterialIconKind.Loading, 24);
        loadingIcon.Classes.Add("loading-spinner");
        loadingIcon.Bind(TemplatedControl.ForegroundProperty, Resource("PrimaryBrush"));
        loadingIcon.HorizontalAlignment = HorizontalAlignment.Center;
        loadingPanel.Children.Add(loadingIcon);

        var loadingText = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center };
        loadingText.Bind(TextBlock.TextProperty, Localized(serviceProvider, "Shell_LoadingNavigation"));
        loadingText.Bind(TextBlock.ForegroundProperty, Resource("TextSecondaryBrush"));
        loadingPanel.Children.Add(loadingText);

        // Sign-out footer
        var footer = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
        Grid.SetRow(footer, 2);
        footer.Bind(Decorator.PaddingProperty, Resource("SpacingMedium"));
        footer.Bind(Border.BorderBrushProperty, Resource("SidebarBorderBrush"));
        paneGrid.Children.Add(footer);

        // Stretches across the footer with its content aligned left. The "sign-out" class picks up
        // the hover background from the style added in BuildComponentTree.
        var signOutButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Height = 36,
            Padding = new Thickness(16, 0, 16, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        signOutButton.Bind(Button.CommandProperty, new Binding("SignOutCommand"));
        signOutButton.Classes.Add("sign-out");
        signOutButton.Bind(TemplatedControl.CornerRadiusProperty, Resource("RadiusSmall"));
        footer.Child = signOutButton;

        var signOutContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        signOutButton.Content = signOutContent;

        var signOutIcon = CreateIcon(MaterialIconKind.Logout, 20);
        signOutIcon.Bind(TemplatedControl.ForegroundProperty, Resource("ErrorBrush"));
        signOutContent.Children.Add(signOutIcon);

        var signOutText = new TextBlock { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        signOutText.Bind(TextBlock.TextProperty, Localized(serviceProvider, "Shell_SignOut"));
        signOutText.Bind(TextBlock.ForegroundProperty, Resource("ErrorBrush"));
        signOutContent.Children.Add(signOutText);

        return paneGrid;
    }

    /// <summary>
    /// Makes a square, borderless, transparent button of the given size with an icon of iconSize
    /// centred in it. The icon's colour follows the button's NavInactiveForegroundBrush. The
    /// tooltip is the literal string passed in.
    /// </summary>
    private static Button CreateHeaderButton(string commandPath, double size, string toolTip, MaterialIconKind iconKind, double iconSize)
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Width = size,
            Height = size,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(TemplatedControl.ForegroundProperty, Resource("NavInactiveForegroundBrush"));
        ToolTip.SetTip(button, toolTip);
        button.Content = CreateIcon(iconKind, iconSize);
        return button;
    }

    /// <summary>
    /// Width and Height both take size, so every icon is square.
    /// </summary>
    private static MaterialIcon CreateIcon(MaterialIconKind kind, double size)
    {
        return new MaterialIcon { Kind = kind, Width = size, Height = size };
    }

    /// <summary>
    /// Wraps a selector and a single setter into a Style. The setter's value is a dynamic resource,
    /// so each matching control resolves the brush itself and follows theme changes.
    /// </summary>
    private static Style CreateStyle(Selector selector, AvaloniaProperty property, string resourceKey)
    {
        var style = new Style { Selector = selector };
        style.Setters.Add(new Setter(property, Resource(resourceKey)));
        return style;
    }

    /// <summary>
    /// Returns a new extension per call. Passing it to Bind or to a Setter makes the property track
    /// the resource key.
    /// </summary>
    private static DynamicResourceExtension Resource(string key)
    {
        return new DynamicResourceExtension(key);
    }

    /// <summary>
    /// Resolves the key through LocalizeExtension with the given service provider. The result is
    /// used as an IBinding on the TextBlock.
    /// </summary>
    private static IBinding Localized(IServiceProvider serviceProvider, string key)
    {
        return new LocalizeExtension(key).ProvideValue(serviceProvider);
    }
}
