using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.ViewModels;
using App.Services;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// Hosts the native kiosk — the system WebView on the always-on visitor device.
///
/// This device signs in as the kiosk principal shown, and the native viewer
/// loads `signinwithaad`, which restores the session with `prompt=login`. The web SPA's kiosk
/// mode does not work: bootstrap-by-tenant refuses when a session exists ("You are already
/// logged in"), and restore-by-deviceid needs a proof the device doesn't have.
///
/// The whole screen is the WebView: no navigation chrome, and the host window goes fullscreen.
/// A change of product on the device (the dashboard moved it between Visitor and Display) is
/// followed here, where the kiosk loads: the registration is re-read while the kiosk is open,
/// so a re-homed device switches itself over instead of waiting for its credentials to expire.
///
/// A small hidden tap target in the corner is the exit: five taps within the window returns to
/// the login screen (after an in-place sign-out, so the kiosk session isn't left running) and
/// restores the normal chrome. The gesture lives in the view model so the platform view only
/// reports taps rather than holding state — this needs to be testable and to stay wired correctly
/// across view re-creation.
/// </summary>
public partial class KioskViewModel : ObservableObject, IRoutable
{
    /// <summary>The view level this page lives at — the sidebar item it is reached from.</summary>
    public RouteInfo Route { get; }

    /// <summary>Taps required to leave the kiosk.</summary>
    private const int TapsToExit = 5;

    /// <summary>How often this device re-asserts that it is on a screen nobody is reading — see
    /// <see cref="RunPresenceLoopAsync"/>.</summary>
    private static readonly TimeSpan PresenceReassertInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Counts consecutive taps, each no more than three seconds after the one before it.
    /// TapFeedback echoes it as "n / 5".
    /// </summary>
    [ObservableProperty]
    private int _tapCount;

    [ObservableProperty]
    private bool _isExiting;

    [ObservableProperty]
    private string? _tapFeedback;

    public System.Uri KioskUrl { get; }

    /// <summary>
    /// Whether the platform gave us a native kiosk view to show the viewer in. When true the
    /// owner window hosts it; this view model is only the panel that reports taps back.
    /// </summary>
    public bool UsesNativeKiosk { get; }

    /// <summary>What kind of device this is — the visitor console (55") or the wall board.</summary>
    public KioskKind Kind { get; }

    /// <summary>This device's id — the view model's page identity and what it keeps presence against.</summary>
    public string DeviceId { get; }

    /// <summary>
    /// Kind is not stored from this argument. The other constructor derives it again from the base
    /// URL that this kind maps to.
    /// </summary>
    public KioskViewModel(string organizationId, string deviceId, string deviceName,
        KioskKind kind)
        : this(organizationId, deviceId, deviceName, KioskHosts.BaseUrlFor(kind))
    {
    }
    /// <summary>
    /// MinValue makes the first tap look like it follows a long pause, so the count starts from
    /// zero.
    /// </summary>
    private DateTime _lastTapTime = DateTime.MinValue;
    /// <summary>
    /// One source is shared by the presence loop and the product re-check loop, so a single Cancel
    /// stops both.
    /// </summary>
    private readonly CancellationTokenSource _presenceCts = new();

    public KioskViewModel(
        string organizationId,
        string deviceId,
        string? deviceName = null,
        string? kioskBaseUrl = null)
    {
        // A blank base URL falls back to the default host. The trailing slash is trimmed so that
        // BuildUrl and the saved state see the same form.
        var baseUrl = string.IsNullOrWhiteSpace(kioskBaseUrl)
            ? "https://visitor.kiosk-host.example"
            : kioskBaseUrl.TrimEnd('/');

        Kind = KioskHosts.KindFor(baseUrl);
        DeviceId = deviceId;
        KioskUrl = BackendRedirectHandler.Rewrite(new Uri(KioskHosts.BuildUrl(baseUrl, organizationId, deviceId)));

        // The device id in the route id gives each device's kiosk its own page identity. It has no
        // parent level.
        Route = new RouteInfo("kiosk:" + deviceId, null, PageType.ModalWizard, HeaderMode.Hidden, deviceName ?? "Kiosk");

        // Persisted before anything else, so a crash mid-load still leaves us able to
        // restart straight into kiosk mode next launch.
        KioskStateService.Save(organizationId, deviceId, deviceName, Kind, baseUrl);

        // The ability to run kiosks without the screen locking — held for the whole kiosk session
        // and let go on exit. Both halves can be absent (no platform support, or the platform
        // refused), and neither costs the kiosk its job.
        ScreenWakeLockLocator.Instance?.Acquire();
        // Decided once here, since the property has no setter. A locator that becomes available
        // later is not picked up.
        if (KioskPlatformServiceLocator.Instance != null)
            UsesNativeKiosk = true;

        // The newest session always becomes Current. The presence loop started right after is
        // never awaited, and it runs until _presenceCts is cancelled.
        Current = this;
        // Start the loop.
        RunPresenceLoopAsync(_presenceCts.Token);
    }
 /// <summary>
 /// Declares this device on a screen nobody is reading, and keeps declaring it.
 /// KioskManager routes on <c>lastActiveKioskTime</c> against a five-minute window, and the API
 /// only writes that column on check-in and check-out — so over a whole working day a device that
 /// never sends an IM looks offline even though it is connected and is this very screen.
 ///
 /// This is the first of the two sides: the Devices card reads <c>kioskActive</c> for whether the
 /// screen is <em>awake</em> (see KioskDeviceStatus), so the answer has to say "awake" for as long
 /// as that question is still being asked about us. The second side already exists — KioskManager
 /// treats a call while a visitor is being helped as "working", which is the same thing for a
 /// device that declared it. Neither side alone is enough: a presence with nothing checking the
 /// IM set is a Kiosk-browser-version the service doesn't know is healthy, and a check with no
 /// presence is the bug being fixed here.
 ///
 /// And it re-asserts rather than firing once. This is where the last cut came from — a single
 /// POST on load, so the declaration was exactly as fresh as the last launch, and a header and a
 /// chip that had both been fixed by then still called a working kiosk "Sleeping" a day later,
 /// because nothing had happened to the device in between.
 ///
 /// A re-assert loop is the traditional spelling of the same idea the health check uses. That is
 /// worth naming rather than apologising for: if the back end ever calls a silent device
 /// unhealthy outright, this is the authorised way to be one — the alternative that came up in
 /// review was a kiosk-browser-version on this device's record that KioskManager deliberately
 /// stops excluding (KioskManager.cs, IsCandidateAlive), and that route spends a user's rights
 /// to answer "is the screen awake" rather than "can this device take a visitor".
 ///
 /// Five minutes stays inside the service's window with margin, one POST an interval is nothing
 /// against a fleet of 55" boards, and the task's life is the kiosk's own: it is stopped on
 /// every way out (<see cref="ExitKioskAsync"/>), and on a product switch, which constructs a
 /// replacement view model — an abandoned loop would otherwise keep an old device alive.
 /// </summary>
  private async Task RunPresenceLoopAsync(CancellationToken token)
  {
      // The first report goes out immediately and the delay comes after it. A report already in
      // flight when cancel fires still completes.
      while (!token.IsCancellationRequested)
      {
          // ReportPresenceAsync catches API failures itself, so a network error does not end this
          // loop.
          await ReportPresenceAsync(true);
          try
          {
              await Task.Delay(PresenceReassertInterval, token);
          }
          catch (OperationCanceledException)
          {
              break;
          }
      }
  }

  private async Task ReportPresenceAsync(bool kioskActive)
  {
      // With no device id there is nothing to report against, so no call is made.
      if (string.IsNullOrWhiteSpace(DeviceId))
          return;

      // What the caller's intent maps to — working is not an answer this loop may give (see
      // KioskDeviceStatus), and outside the try because that is a programming error rather than
      // a failure to report one.
      var intended = KioskDeviceStatus.ReportedStatus(kioskActive);

      try
      {
          // False is the device answering that it is pinned — the operator asked it to stay out
          // of the rotation and the service has held it there, and a subsequent launch's
          // registration will read the pin.
          if (!await ApiService.Instance.ReportKioskPresenceAsync(DeviceId, kioskActive))
              AppLog.Instance.Info(
                  "Kiosk",
                  $"Device {DeviceId} is pinned to Maintenance — left as-is instead of {intended}.");
      }
      catch (Exception ex)
      {
          // Presence is best-effort by design: a failed declaration must never cost the kiosk
          // its job, and the next check-in or the next launch will reconcile.
          AppLog.Instance.Error("Kiosk", "Could not report device " + DeviceId + " as " + intended, ex);
      }
  }


    /// <summary>
    /// Records a tap on the hidden exit target. Reaching <see cref="TapsToExit"/> taps inside
    /// the tap window exits the kiosk. Marshals onto the UI thread since it's invoked from a
    /// view pointer event.
    /// </summary>
    public void RegisterExitTap()
    {
        // Post only queues the tap. RegisterExitTap returns before the tap has been counted.
        Dispatcher.UIThread.Post(() => RegisterTapCommand.Execute(null));
    }

    /// <summary>
    /// Raises the platform kiosk view over the whole app for this URL. Called once, after the
    /// host window has actually been created — a platform view needs a parent, so showing it at
    /// startup would be too early.
    /// </summary>
    public void ShowNativeKioskIfNeeded()
    {
        if (!UsesNativeKiosk)
            return;

        // The native view's own exit path goes through ExitKioskAsync. That way its cleanup
        // matches the tap-gesture exit.
        KioskPlatformServiceLocator.Instance?.ShowKiosk(KioskUrl, () =>
        {
            _ = ExitKioskAsync();
        });
    }

    [RelayCommand]
    private Task RegisterTap() => RegisterExitGestureAsync();

    private async Task RegisterExitGestureAsync()
    {
        // Once an exit has begun, further taps are ignored.
        if (IsExiting)
            return;

        var now = DateTime.UtcNow;

        // A pause longer than the window before a burst restarts the count.
        if ((now - _lastTapTime).TotalSeconds > 3)
            TapCount = 0;

        // The three-second limit is the gap between consecutive taps, not the length of the whole
        // burst. Taps at 0, 2, 4, 6 and 8 s exit. Taps at 0, 1, 2, 6 s leave the count at 1,
        // because 6 − 2 = 4 > 3.
        _lastTapTime = now;
        TapCount++;
        TapFeedback = $"{TapCount} / {TapsToExit}";

        // Uses >= so that a count already at or past five still exits.
        if (TapCount >= TapsToExit)
            await ExitKioskAsync();
    }

    /// <summary>
    /// Leaves kiosk mode: drops the persisted state so the next launch is a normal one, signs
    /// out without touching the persisted session, and returns to the login screen with the
    /// regular chrome and a normal window.
    /// </summary>
    /// <remarks>
    /// Sign-out clears the cached ApiService session, which is why this runs before anything
    /// else that asks "who's signed in".
    /// </remarks>
    private async Task ExitKioskAsync()
    {
        // Set first so that the tap gesture and the product re-check both stop acting on this
        // session.
        IsExiting = true;
        TapFeedback = "Exiting…";

        // A replacement session may already have taken Current. Only this session's own reference
        // is cleared.
        if (ReferenceEquals(Current, this))
            Current = null;

        // Stop reporting presence before the session goes away — the loop's next POST would
        // otherwise still be carrying the signed-out response's token.
        _presenceCts.Cancel();

        // Cleared before any network call, so the next launch is a normal one even if the calls
        // below hang or the process dies.
        KioskStateService.Clear();

        // Declared offline on the way out, while the session is still up to make the call. Best
        // effort and bounded — a device that cannot reach the network must still be able to leave
        // kiosk mode, and leaving it reporting itself working is exactly what got us here.
        await ReportPresenceAsync(false);

        try
        {
            // A failed sign-out is only logged. The kiosk must still leave the fullscreen view and
            // reach the login screen.
            await AuthService.Instance.SignOutAsync(revokeWatch: false, reason: "kiosk exit");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[KIOSK] Sign-out error: {ex.Message}");
        }

        // The native view sits above the whole window — go before the login content needs
        // the screen back.
        KioskPlatformServiceLocator.Instance?.DismissKiosk();
        // Pairs with Acquire in the constructor. Both calls tolerate a missing locator.
        ScreenWakeLockLocator.Instance?.Release();

        SetFullScreen(false);
        NavigationService.Instance.NavigateToRoot(new LoginViewModel(), "");
    }

    /// <summary>
    /// Permits the host window to go fullscreen. Called once, after the window exists — the
    /// kiosk needs the whole screen for the 55" device view, but a desktop window shouldn't
    /// start out that way on a developer machine.
    /// </summary>
    public void EnterFullScreen()
    {
        SetFullScreen(true);
    }

    /// <summary>Toggles fullscreen on the main window when there is one.</summary>
    private static void SetFullScreen(bool fullScreen)
    {
        // Lifetimes without a desktop main window have nothing to resize, so this is a no-op
        // there.
        if (Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime desktop
            || desktop.MainWindow is not { } window)
            return;

        if (fullScreen)
        {
            // Leaving fullscreen reverses this order, restoring the window state before the
            // decorations.
            window.SystemDecorations = Avalonia.Controls.WindowDecorations.None;
            window.WindowState = Avalonia.Controls.WindowState.FullScreen;
        }
        else
        {
            window.WindowState = Avalonia.Controls.WindowState.Normal;
            window.SystemDecorations = Avalonia.Controls.WindowDecorations.Full;
        }
    }

    // ----- Product re-check (the device changed what it is) -----

    /// <summary>Only one kiosk session may reconcile: the probe loop is the one side, the user's
    /// device id is the other.</summary>
    private int _reconcileStarted;

    /// <summary>
    /// Watches, on a timer, whether the API still thinks this device is a kiosk of the product it
    /// is running as. A device re-homed from Visitor to Display (or the other way) on the
    /// devices dashboard must move to that product without anyone touching the device — and
    /// KioskRegistrationCoordinator cannot do it from a kiosk session, because the kiosk session
    /// is a registered device principal that may never become a concierge's (see
    /// <see cref="KioskProduct"/> for why waiting for the credentials to expire is not an option).
    /// </summary>
    public void BeginProductReconcile()
    {
        // Exchange makes this idempotent, even when it is called from two threads at once. Only
        // the first call starts a loop.
        if (Interlocked.Exchange(ref _reconcileStarted, 1) != 0)
            return;

        // Shares _presenceCts, so exiting or switching products stops this loop along with
        // presence.
        RunProductReconcileLoopAsync(_presenceCts.Token);
    }

    private async Task RunProductReconcileLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Probes once immediately, then on the same five-minute interval as presence.
            if (await ReconcileProductOnceAsync())
                return; // switching; the replacement view model probes for itself

            try
            {
                await Task.Delay(PresenceReassertInterval, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <returns>True when this session switched products and the loop should stop.</returns>
    private async Task<bool> ReconcileProductOnceAsync()
    {
        if (string.IsNullOrWhiteSpace(DeviceId))
            return false;

        // Exiting reports offline itself, and a kiosk that is exiting can no longer switch.
        if (IsExiting)
            return false;

        KioskKind? current;
        try
        {
            // A null result means the registration has no product to report. ShouldSwitch has to
            // answer false for it, or current!.Value below throws.
            current = await KioskProduct.Resolver(DeviceId);
        }
        catch (Exception ex)
        {
            // Best-effort like the rest of the kiosk's background reporting — a transient failure
            // is the retry, the next probe settles it.
            AppLog.Instance.Error("Kiosk", "Kiosk product re-check failed for " + DeviceId, ex);
            return false;
        }

        if (!KioskProduct.ShouldSwitch(Kind, current))
            return false;

        AppLog.Instance.Info(
            "Kiosk",
            $"Device {DeviceId} is registered as {current} but is running {Kind} — switching.");

        SwitchProduct(current!.Value);
        // True ends the probe loop for this session.
        return true;
    }

    /// <summary>
    /// Hands over to a kiosk session of the other product: that host points at the device's own
    /// site, re-reads the registration on load, and sees the visitor API's qualification — which
    /// is what is keeping a re-homed Display device out of the visitor test site's test registry.
    /// </summary>
    private void SwitchProduct(KioskKind kind)
    {
        // The saved state is preferred. The tenant_id in the launch URL is only the fallback.
        var state = KioskStateService.Load();
        var organizationId = state?.OrganizationId ?? TenantIdFromKioskUrl();
        // Without an organization id no switch happens, and this session's presence loop is left
        // running.
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            AppLog.Instance.Error(
                "Kiosk",
                $"Cannot switch device {DeviceId} to {kind}: no organization id available.");
            return;
        }

        // This session is gone after the switch — stop asserting presence for it (the
        // replacement session starts its own loop).
        _presenceCts.Cancel();

        // The replacement's constructor persists the new kiosk state — the overwrite that keeps
        // the launch after next in sync — and navigation hands the host over to the replacement session.
        Dispatcher.UIThread.Post(() =>
        {
            // Built on the UI thread because it navigates. Its constructor saves the new state,
            // becomes Current, and starts its own presence loop.
            var replacement = new KioskViewModel(organizationId, DeviceId, state?.DeviceName, kind);
            NavigationService.Instance.NavigateToRoot(replacement, "");
            replacement.EnterFullScreen();
            // The old native view still holds the old URL and the old exit path, so it is replaced.
            if (UsesNativeKiosk)
                KioskPlatformServiceLocator.Instance?.DismissKiosk();
            replacement.ShowNativeKioskIfNeeded();
        });
    }

    /// <summary>The org a kiosk session belongs to when there is no saved state to ask — the
    /// organization root the launch URL was built from.</summary>
    private string? TenantIdFromKioskUrl()
    {
        // For example, "?tenant_id=abc&x=1" yields "abc". Only the first '=' splits a pair, so a
        // value containing '=' stays whole. An empty query finds nothing and returns null.
        foreach (var pair in (KioskUrl.Query ?? "").TrimStart('?').Split('&'))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && parts[0] == "tenant_id")
                return Uri.UnescapeDataString(parts[1]);
        }
        return null;
    }

    /// <summary>
    /// The shell's current view model while a kiosk session is showing — the display tab asks
    /// for it when the operator turns Do Not Disturb off and the web banner's API call changed
    /// nothing a refetch could show. Null in every normal session.
    /// </summary>
    public static KioskViewModel? Current { get; private set; }
}
