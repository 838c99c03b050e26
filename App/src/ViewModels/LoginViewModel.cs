/*
 * Drives the sign-in screen by loading the theme's logo, trying a silent token refresh on
 * construction, and offering interactive sign-in, retry and sign-out commands. Either kind of
 * successful sign-in first navigates to a new dashboard as root and updates the main view model's
 * user profile. It then loads navigation and widget data and starts a notification connection
 * without awaiting it. Two cancellation sources are kept: one cancels the auth call, the other a
 * 15-second timer that reveals the retry button. If the dashboard fails to load after a silent
 * sign-in, the page is replaced by one built with the private constructor, which shows the error
 * and does not sign in on its own.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Services;
using App.Themes;

namespace App.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// Set true while a silent or interactive sign-in runs and cleared in each of their finally
    /// blocks.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private IImage? _logoSource;

    /// <summary>
    /// Becomes true after 15 seconds of a pending interactive sign-in, when sign-in ends with an
    /// error message, or on the error-only login page.
    /// </summary>
    [ObservableProperty]
    private bool _showRetry;

    /// <summary>
    /// Replaced each time the timer starts, so only the latest delay can reveal the retry button.
    /// </summary>
    private CancellationTokenSource? _retryCts;
    /// <summary>
    /// Cancelled by SignInAsync and RetrySignInAsync before a new sign-in begins.
    /// </summary>
    private CancellationTokenSource? _signInCts;

    [ObservableProperty]
    private string _statusMessage = DefaultStatusMessage;

    /// <summary>
    /// Computed on every read, so it follows the theme that is current at that moment rather than
    /// the one at construction.
    /// </summary>
    private static string DefaultStatusMessage =>
        $"Sign in with your {ThemeManager.Instance.CurrentTheme.DisplayName} account";

    /// <summary>Theme-aware sign-in button label.</summary>
    public string SignInLabel => $"SIGN IN WITH {ThemeManager.Instance.CurrentTheme.DisplayName.ToUpperInvariant()}";

    public LoginViewModel()
    {
        LoadLogo();

        // Kick off silent auto-login from the constructor.
        _ = TryAutoLoginAsync();
    }

    /// <summary>
    /// Login page shown after a failed dashboard load: shows the error and waits for the user.
    /// </summary>
    private LoginViewModel(string errorMessage)
    {
        LoadLogo();
        ErrorMessage = errorMessage;
        ShowRetry = true;
    }

    /// <summary>
    /// Attempt silent token refresh when the login page loads.
    /// If the user has a valid cached session, auto-navigate to dashboard.
    /// </summary>
    private async Task TryAutoLoginAsync()
    {
        // Yielding makes the constructor return before any property changes, because the call
        // below is fire-and-forget.
        await Task.Yield();
        try
        {
            IsLoading = true;
            StatusMessage = "Checking for existing session...";

            if (AuthService.IsBrowser)
                await MsalJsInterop.InitializeAsync();

            var silentResult = await AuthService.Instance.AcquireTokenSilentAsync();
            // With no cached session or no current user, the page stays as it is, and the finally
            // block still resets the loading state and status text.
            if (silentResult is null || AuthService.Instance.CurrentUser is not { } user)
                return;

            StatusMessage = $"Welcome back, {user.FriendlyName}!";

            // Navigate eagerly, then kick off dashboard data loading in the
            // background so login doesn't block on it.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var dashboard = new DashboardViewModel();
                NavigationService.Instance.NavigateToRoot(dashboard, "Dashboard");

                var mvm = App.MainVm;
                if (mvm is not null)
                    mvm.UpdateUserProfile(user);

                // Not awaited, so the UI-thread callback ends right after navigation; load errors
                // are handled inside LoadDashboardAsync.
                _ = LoadDashboardAsync(dashboard, user);
            });
        }
        catch (Exception)
        {
            // Silent refresh failed — user stays on login page
        }
        finally
        {
            IsLoading = false;
            StatusMessage = DefaultStatusMessage;
        }
    }

    /// <summary>
    /// When a main view model exists, loading runs in stages: navigation is loaded under the main
    /// view model's tracking and fills its nav items from the dashboard's modules, then widget data
    /// loads. Otherwise the dashboard's own LoadAsync runs. The notification connection starts only
    /// after loading succeeds.
    /// </summary>
    private static async Task LoadDashboardAsync(DashboardViewModel dashboard, B2CUserInfo user)
    {
        try
        {
            var mainVm = App.MainVm;
            if (mainVm is not null)
            {
                await mainVm.TrackNavigationLoadAsync(async () =>
                {
                    await dashboard.LoadNavigationAsync();
                    mainVm.PopulateNavItems(dashboard.AllModules);
                });
                await dashboard.LoadWidgetDataAsync();
            }
            else
            {
                await dashboard.LoadAsync();
            }

            _ = NotificationSessionService.Instance.ConnectAsync(user);
        }
        catch (Exception ex)
        {
            // Any load failure sends the user back to a fresh login page. It shows the error and
            // waits for the user instead of starting a new silent sign-in attempt.
            var message = $"{ex.GetType().Name}: {ex.Message}";
            // This runs as a background continuation, so the navigation is marshalled to the UI
            // thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
                NavigationService.Instance.NavigateToRoot(new LoginViewModel(message), ""));
        }
    }

    /// <summary>
    /// Cancelling the previous source first means an older timer from an earlier attempt can never
    /// show retry during a new sign-in.
    /// </summary>
    private async void StartRetryTimer()
    {
        _retryCts?.Cancel();
        _retryCts = new CancellationTokenSource();
        var token = _retryCts.Token;

        try
        {
            await Task.Delay(15000, token);
            // Guards the case where cancellation is requested just as the delay completes.
            if (!token.IsCancellationRequested)
            {
                ShowRetry = true;
            }
        }
        catch (OperationCanceledException)
        {
            // Sign-in completed or was cancelled before timeout
        }
    }

    /// <summary>
    /// Clearing the field leaves nothing for the next StartRetryTimer to cancel.
    /// </summary>
    private void StopRetryTimer()
    {
        _retryCts?.Cancel();
        _retryCts = null;
    }

    private void LoadLogo()
    {
        try
        {
            var theme = ThemeManager.Instance.CurrentTheme;
            var uri = new Uri(theme.LogoAssetPath);

            // SVG assets are read as text and wrapped in an SvgImage; any other extension is
            // decoded as a bitmap.
            if (theme.LogoAssetPath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                // Load SVG via Avalonia.Svg.Skia
                using var stream = AssetLoader.Open(uri);
                using var reader = new StreamReader(stream);
                var svgContent = reader.ReadToEnd();
                var svgSource = SvgSource.LoadFromSvg(svgContent);
                LogoSource = new SvgImage { Source = svgSource };
            }
            else
            {
                var stream = AssetLoader.Open(uri);
                LogoSource = new Avalonia.Media.Imaging.Bitmap(stream);
            }
        }
        catch (Exception)
        {
            // A bad path, missing asset or parse error leaves no logo instead of failing
            // construction.
            LogoSource = null;
        }
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        ErrorMessage = null;
        ShowRetry = false;
        IsLoading = true;
        // Desktop sign-in opens an external browser, so the status text differs by platform.
        StatusMessage = AuthService.IsBrowser
            ? "Signing in..."
            : "Opening browser for sign-in...";
        StartRetryTimer();

        _signInCts?.Cancel();
        _signInCts = new CancellationTokenSource();

        try
        {
            var user = await AuthService.Instance.SignInAsync(_signInCts.Token);
            StatusMessage = $"Welcome, {user.FriendlyName}!";

            // Navigate eagerly, then load the dashboard data.
            var dashboard = new DashboardViewModel();
            NavigationService.Instance.NavigateToRoot(dashboard, "Dashboard");

            var mvm = App.MainVm;
            if (mvm is not null)
                mvm.UpdateUserProfile(user);

            // Dashboard load failures here are caught below and shown through this view model's
            // ErrorMessage instead of by navigating to a new login page.
            if (App.MainVm is { } mainVm2)
            {
                await mainVm2.TrackNavigationLoadAsync(async () =>
                {
                    await dashboard.LoadNavigationAsync();
                    mainVm2.PopulateNavItems(dashboard.AllModules);
                });
                await dashboard.LoadWidgetDataAsync();
            }
            else
            {
                await dashboard.LoadAsync();
            }

            _ = NotificationSessionService.Instance.ConnectAsync(user);
        }
        catch (OperationCanceledException)
        {
            // Reached when RetrySignInAsync cancels the token during the auth call.
            ErrorMessage = "Sign-in was cancelled.";
            StatusMessage = DefaultStatusMessage;
        }
        catch (Exception ex)
        {
            // For example, an outer exception with an inner one yields two lines: "Outer: msg" and
            // then "Caused by: Inner: msg".
            var message = $"{ex.GetType().Name}: {ex.Message}";
            if (ex.InnerException is not null)
                message += $"\nCaused by: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}";
            ErrorMessage = message;
            StatusMessage = DefaultStatusMessage;
        }
        finally
        {
            // Stopping the timer keeps it from setting ShowRetry after sign-in has already ended.
            StopRetryTimer();
            IsLoading = false;

            // Show retry whenever sign-in ended with an error message.
            if (ErrorMessage is not null)
                ShowRetry = true;
        }
    }

    /// <summary>
    /// Cancel any in-flight sign-in and start a fresh one.
    /// Used when the external browser window closed without completing auth.
    /// </summary>
    [RelayCommand]
    private async Task RetrySignInAsync()
    {
        _signInCts?.Cancel();
        StopRetryTimer();
        // If the cancelled sign-in finishes within this pause, its finally block sets ShowRetry
        // because of the "cancelled" error; the resets below then clear that state before the new
        // attempt.
        await Task.Delay(200);
        IsLoading = false;
        ShowRetry = false;
        ErrorMessage = null;

        await SignInAsync();
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // Only the error and status text are reset afterwards; loading and retry state are left
        // unchanged.
        await AuthService.Instance.SignOutAsync(revokeWatch: true, reason: "login page");
        ErrorMessage = null;
        StatusMessage = DefaultStatusMessage;
    }
}
