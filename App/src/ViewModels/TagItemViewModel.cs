/*
 * Wraps one Tag model for display in a tag list card, exposing read-only views of its fields plus
 * a few values derived from them. The card text covers the product, the assigned person and the
 * last known location. The QR image is built on demand by EnsureQr rather than in the constructor.
 * MarkPaired and a successful NFC write update the wrapped Tag or the Status directly and raise
 * change notifications by hand, so the card refreshes without reloading the tag. WriteToNfc works
 * as a toggle: a second invocation while a write is in progress cancels the first one.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Helpers;
using App.Services;
using App.Services.DeviceServices;

namespace App.ViewModels
{
    public partial class TagItemViewModel : ObservableObject
    {
        /// <summary>
        /// The wrapped model, which MarkPaired mutates in place; most properties read straight from
        /// it, so changes to it only reach bindings through explicit OnPropertyChanged calls.
        /// </summary>
        private readonly Tag _tag;
        /// <summary>
        /// Exists only while a write is running; it is null the rest of the time, so the cancel
        /// branch's null-conditional Cancel is harmless.
        /// </summary>
        private CancellationTokenSource? _writeCts;

        [ObservableProperty] private Bitmap? _qrCode;
        [ObservableProperty] private string _status = "New";
        [ObservableProperty] private bool _isWriting;

        public TagItemViewModel(Tag tag)
        {
            _tag = tag;
            // Overrides the "New" field default with the tag's own status.
            Status = tag.Status;
        }

        /// <summary>
        /// Lazily generates the QR code the first time it's asked for.
        /// </summary>
        public void EnsureQr()
        {
            // Once a bitmap exists it is reused, so repeat calls cost nothing.
            if (QrCode != null) return;
            try
            {
                QrCode = QrCodeHelper.Generate(ShortUrl ?? PassportUrl, 10);
            }
            catch (Exception ex)
            {
                // On failure QrCode stays null, so the next call tries again.
                AppLog.Instance.Error("Tags", "QR generation failed", ex);
            }
        }

        public string VirtualId    => _tag.VirtualId;
        public string PassportUrl  => _tag.PassportUrl;
        public string ShortCode    => _tag.ShortCode;
        public string ShortUrl     => _tag.ShortUrl;
        /// <summary>The short redirector URL when the tag has one, otherwise
        /// the raw passport URL.</summary>
        public string QrUrl        => ShortUrl ?? PassportUrl;
        /// <summary>
        /// Keeps the first eight characters, so "abcdef123456" becomes "abcdef12", and a shorter id
        /// is returned whole.
        /// </summary>
        public string ShortId      => _tag.VirtualId.Length >= 8 ? _tag.VirtualId[..8] : _tag.VirtualId;
        /// <summary>
        /// Compares without regard to case, so "blocked" and "BLOCKED" both count; anything that
        /// changes Status must also notify this property.
        /// </summary>
        public bool   IsBlocked    => string.Equals(Status, "Blocked", StringComparison.OrdinalIgnoreCase);

        // ── Lifecycle / pairing ──
        public string TagState     => _tag.TagState;
        public bool   IsPaired     => _tag.IsPaired;
        public bool   IsPersonLinked => _tag.IsPersonLinked;
        /// <summary>Whether this tag is still unclaimed (eligible for pairing).</summary>
        public bool   CanPair      => !IsPaired && !IsBlocked;
        public string? DeviceName  => _tag.DeviceName;
        /// <summary>
        /// Prefers the product's device type, as ProductText does.
        /// </summary>
        public string? DeviceType  => _tag.ProductDeviceType ?? _tag.DeviceType;
        /// <summary>Product identity line shown on the card: the product
        /// name (device type in parentheses) plus the serial number when
        /// known, or a fallback for unpaired tags.</summary>
        public string ProductText
        {
            get
            {
                // For example, name "Pump", type "X1" and serial "42" give "Pump (X1) · SN 42".
                // With no name and no type, it uses DeviceId, and "—" when that is also null.
                var name = _tag.ProductName ?? _tag.DeviceName;
                var type = _tag.ProductDeviceType ?? _tag.DeviceType;
                var product = string.IsNullOrWhiteSpace(name)
                    ? (type ?? _tag.DeviceId ?? "—")
                    : (string.IsNullOrWhiteSpace(type) ? name : $"{name} ({type})");
                return string.IsNullOrWhiteSpace(_tag.SerialNumber)
                    ? product
                    : $"{product} · SN {_tag.SerialNumber}";
            }
        }

        /// <summary>Flips the backing tag to Paired with the given product
        /// identity, so the card updates without waiting for a re-fetch.</summary>
        public void MarkPaired(string deviceType, string? name, string? serial)
        {
            // Status is an observable property and notifies itself, but the remaining derived
            // properties read _tag or Status indirectly, so each one is raised explicitly below.
            _tag.IsPaired = true;
            _tag.TagState = "Paired";
            _tag.ProductDeviceType = deviceType;
            _tag.ProductName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            _tag.SerialNumber = string.IsNullOrWhiteSpace(serial) ? null : serial.Trim();
            Status = "Paired";
            OnPropertyChanged(nameof(IsPaired));
            OnPropertyChanged(nameof(CanPair));
            OnPropertyChanged(nameof(IsBlocked));
            OnPropertyChanged(nameof(DeviceType));
            OnPropertyChanged(nameof(ProductText));
        }

        // ── Assigned person ──
        public bool HasPerson => !string.IsNullOrWhiteSpace(_tag.PersonPhoneMasked) || !string.IsNullOrWhiteSpace(_tag.PersonName);
        /// <summary>"Name · phone" line shown for the assigned person.</summary>
        public string PersonText => string.IsNullOrWhiteSpace(_tag.PersonName)
            ? (_tag.PersonPhoneMasked ?? "")
            : (string.IsNullOrWhiteSpace(_tag.PersonPhoneMasked) ? _tag.PersonName! : $"{_tag.PersonName} · {_tag.PersonPhoneMasked}");

        // ── Last known location ──
        public bool HasLocation => _tag.Latitude.HasValue && _tag.Longitude.HasValue;
        /// <summary>
        /// Uses the invariant culture so the decimal separator is always a dot, with five decimals,
        /// so a latitude of 51.5 shows as "51.50000".
        /// </summary>
        public string LocationText => HasLocation
            ? $"{_tag.Latitude!.Value.ToString("0.00000", CultureInfo.InvariantCulture)}, {_tag.Longitude!.Value.ToString("0.00000", CultureInfo.InvariantCulture)}"
            : "";
        /// <summary>
        /// Null when there is no link time; otherwise it converts to local time and uses the
        /// current culture's short date and time pattern.
        /// </summary>
        public string? LinkedAtText => _tag.LinkedAt?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

        [RelayCommand]
        private async Task OpenLocation()
        {
            if (!HasLocation) return;
            // Uses the invariant culture so the map query never gets a locale comma as its decimal
            // separator.
            var lat = _tag.Latitude!.Value.ToString(CultureInfo.InvariantCulture);
            var lon = _tag.Longitude!.Value.ToString(CultureInfo.InvariantCulture);
            var launcher = GetTopLevel()?.Launcher;
            // Without a resolvable launcher, the command returns without doing anything.
            if (launcher is not null && Uri.TryCreate($"https://www.google.com/maps?q={lat},{lon}", UriKind.Absolute, out var uri))
                await launcher.LaunchUriAsync(uri);
        }

        /// <summary>
        /// On desktop, the main window is itself the TopLevel; in single-view hosting, the TopLevel
        /// is looked up from the main view. Any other lifetime, or none at all, gives null.
        /// </summary>
        private static TopLevel? GetTopLevel()
        {
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
            return lifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow
                : (lifetime as Avalonia.Controls.ApplicationLifetimes.ISingleViewApplicationLifetime)?.MainView is { } mainView
                    ? TopLevel.GetTopLevel(mainView)
                    : null;
        }

        /// <summary>
        /// Concurrent executions keep the command enabled while a write is awaiting, which is what
        /// allows a second press to reach the cancel branch.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task WriteToNfc()
        {
            // A press during a write cancels the pending write and stops the NFC scan instead of
            // starting another write.
            if (IsWriting)
            {
                _writeCts?.Cancel();
                DeviceServiceLocator.Nfc.StopScan();
                return;
            }

            var nfc = DeviceServiceLocator.Nfc;
            // Returns quietly when NFC is missing or turned off.
            if (!nfc.IsSupported || !nfc.IsEnabled) return;

            IsWriting = true;
            // The write is cancelled automatically after 30 seconds if no tag is presented.
            _writeCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                var orgId = ApiService.Instance.GetOrganizationId();
                // Writes the raw passport URL, not the short URL the QR code uses.
                var wrote = await nfc.WriteUriAsync(PassportUrl, orgId, _writeCts.Token);
                if (wrote)
                {
                    // The server is marked only after the write reports success; if the mark
                    // fails, Status stays unchanged and the error is logged.
                    await ApiService.Instance.MarkTagWrittenAsync(VirtualId);
                    Status = "Written";
                    OnPropertyChanged(nameof(IsBlocked));
                }
            }
            catch (OperationCanceledException) { /* cancelled or timed out */ }
            catch (Exception ex)
            {
                AppLog.Instance.Error("Tags", $"NFC write/mark failed for {VirtualId}", ex);
            }
            finally
            {
                // Clearing the source lets the next press start a fresh write.
                IsWriting = false;
                _writeCts?.Dispose();
                _writeCts = null;
            }
        }
    }
}
