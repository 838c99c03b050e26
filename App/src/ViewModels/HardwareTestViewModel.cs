/*
 * Drives a device-hardware test screen by reading and commanding the services exposed through
 * DeviceServiceLocator and turning every result into status strings that the view binds to. Each
 * [ObservableProperty] field becomes a change-notifying property, and each [RelayCommand] method
 * becomes a bindable command. LoadAsync fills the initial support, battery and connectivity text.
 * The commands then run one hardware check each and report success, cancellation or the exception
 * message instead of letting errors escape. The ID card flow is two-step: IdCardScanMrzAsync fills
 * the document number, birth date and expiry fields from a photo, and IdCardFullReadAsync
 * validates those same fields before reading the card.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Services;
using App.Services.DeviceServices;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace App.ViewModels
{
    public partial class HardwareTestViewModel : ObservableObject
    {
        /// <summary>
        /// Each Is…Busy, Is…Running, Is…Scanning or Is…Reading flag below is set before its
        /// operation starts and cleared when it ends. For the scan and read commands, the same flag
        /// also decides whether the next tap starts the operation or cancels it.
        /// </summary>
        [ObservableProperty] private string _locationStatus = "Tap to get location";
        [ObservableProperty] private bool _isLocationBusy;

        [ObservableProperty] private string _accelerometerStatus = "—";
        [ObservableProperty] private string _gyroscopeStatus = "—";
        [ObservableProperty] private string _compassStatus = "—";
        [ObservableProperty] private bool _isSensorsRunning;

        [ObservableProperty] private string _batteryStatus = "—";
        [ObservableProperty] private string _connectivityStatus = "—";

        [ObservableProperty] private string _hapticsStatus = "Tap a button";

        [ObservableProperty] private string _nfcStatus = "Tap Scan to read a tag";
        [ObservableProperty] private bool _isNfcScanning;
        [ObservableProperty] private string _nfcSupport = "—";

        // ── NFC ID Card diagnostic ──
        [ObservableProperty] private string _idCardAvailability = "—";
        [ObservableProperty] private string _idCardScanStatus = "Tap to start diagnostic scan";
        [ObservableProperty] private bool _isIdCardScanning;

        // ── NFC ID Card full read ──
        [ObservableProperty] private string _idCardDocNumber = "";
        [ObservableProperty] private string _idCardDob = "";
        [ObservableProperty] private string _idCardExpiry = "";
        [ObservableProperty] private string _idCardFullReadStatus = "Scan card or enter MRZ data, then tap Read";
        [ObservableProperty] private bool _isIdCardFullReading;
        [ObservableProperty] private string _idCardOcrStatus = "";
        [ObservableProperty] private bool _isIdCardOcrProcessing;
        /// <summary>
        /// Set only after a successful full read, so a later failed read leaves the previous photo
        /// in place.
        /// </summary>
        [ObservableProperty] private string? _idCardPhotoBase64;

        /// <summary>
        /// Timeout source for the tag scan currently in flight. NfcScanAsync creates it and
        /// disposes and nulls it in its finally block; Cleanup disposes it if a scan is still
        /// pending. The write and ID card commands use their own local sources instead.
        /// </summary>
        private CancellationTokenSource? _nfcCts;

        public async Task LoadAsync()
        {
            var loc = DeviceServiceLocator.Location;
            LocationStatus = loc.IsSupported ? "GPS available" : "GPS not supported on this platform";

            var nfc = DeviceServiceLocator.Nfc;
            // The nested conditional checks IsEnabled only when NFC is supported, so an
            // unsupported device always shows "NFC not supported".
            NfcSupport = nfc.IsSupported
                ? nfc.IsEnabled ? "NFC available & enabled" : "NFC supported but disabled"
                : "NFC not supported";

            // ID Card availability diagnostic
            var idCard = DeviceServiceLocator.NfcIdCard;
            // The diagnostic text is appended whether or not the ID card service reports support,
            // so the details show in both cases.
            var diagInfo = idCard.GetDiagnosticInfo();
            IdCardAvailability = idCard.IsSupported
                ? $"NFC ID Card supported\n{diagInfo}"
                : $"NFC ID Card NOT supported\n{diagInfo}";

            await RefreshBatteryAsync();
            RefreshConnectivity();
        }

        [RelayCommand]
        private async Task GetLocationAsync()
        {
            IsLocationBusy = true;
            LocationStatus = "Fetching…";
            try
            {
                var geo = await DeviceServiceLocator.Location.GetCurrentLocationAsync();
                // Coordinates use six decimals and accuracy is rounded to whole metres. For
                // example, 12.3456789 shows as 12.345679, and an accuracy of 4.6 is appended as "
                // (±5m)". A null result yields "Location unavailable" rather than an error.
                LocationStatus = geo.HasValue
                    ? $"{geo.Value.Latitude:F6}, {geo.Value.Longitude:F6}" + (geo.Value.Accuracy.HasValue ? $" (±{geo.Value.Accuracy.Value:F0}m)" : "")
                    : "Location unavailable";
            }
            catch (Exception ex) { LocationStatus = "Error: " + ex.Message; }
            finally { IsLocationBusy = false; }
        }

        [RelayCommand]
        private void ToggleSensors()
        {
            var sensors = DeviceServiceLocator.Sensors;
            // The flag decides the direction: when running, all three sensors are stopped and
            // their readouts reset to the dash placeholder; otherwise all three are started.
            if (IsSensorsRunning)
            {
                sensors.StopAccelerometer();
                sensors.StopGyroscope();
                sensors.StopCompass();
                AccelerometerStatus = "—";
                GyroscopeStatus = "—";
                CompassStatus = "—";
                IsSensorsRunning = false;
            }
            else
            {
                // The flag is raised before any Start call. If one of them throws, the next toggle
                // still takes the stop branch and stops whatever did start.
                IsSensorsRunning = true;
                // Each callback writes its reading straight into the bound status property, with
                // two decimals per axis and one for the heading, for as long as the sensor keeps
                // reporting.
                sensors.StartAccelerometer(r => AccelerometerStatus = $"X:{r.X:F2}  Y:{r.Y:F2}  Z:{r.Z:F2}");
                sensors.StartGyroscope(r => GyroscopeStatus = $"X:{r.X:F2}  Y:{r.Y:F2}  Z:{r.Z:F2}");
                sensors.StartCompass(c => CompassStatus = $"{c.HeadingMagneticNorth:F1}°");
            }
        }

        private async Task RefreshBatteryAsync()
        {
            try
            {
                var battery = DeviceServiceLocator.Sensors.GetBatteryInfo();
                // A charge level is used only when it lies in the range 0 to 1, and it is
                // truncated rather than rounded: 0.756 gives "75%". Values outside that range show
                // "?". The state is appended unless it is Unknown, and the power source is added
                // in parentheses unless it is Battery.
                string level = battery.ChargeLevel >= 0 && battery.ChargeLevel <= 1
                    ? $"{(int)(battery.ChargeLevel * 100)}%" : "?";
                string state = battery.State != BatteryState.Unknown ? $" — {battery.State}" : "";
                string source = battery.PowerSource != BatteryPowerSource.Battery ? $" ({battery.PowerSource})" : "";
                BatteryStatus = $"{level}{state}{source}";
            }
            catch { BatteryStatus = "N/A"; }
            // There is no real await in this method, so it always completes synchronously; this
            // line only keeps it an async Task method.
            await Task.CompletedTask;
        }

        private void RefreshConnectivity()
        {
            try
            {
                var conn = DeviceServiceLocator.Sensors.GetConnectivity();
                // Any exception from the connectivity query is reduced to "N/A", just as for
                // battery.
                ConnectivityStatus = conn.IsConnected ? $"Connected ({conn.ConnectionType})" : "Disconnected";
            }
            catch { ConnectivityStatus = "N/A"; }
        }

        [RelayCommand]
        private void HapticClick()
        {
            try { DeviceServiceLocator.Haptics.PerformClick(); HapticsStatus = "Click sent"; }
            catch (Exception ex) { HapticsStatus = "Error: " + ex.Message; }
        }

        [RelayCommand]
        private void HapticLongPress()
        {
            try { DeviceServiceLocator.Haptics.PerformLongPress(); HapticsStatus = "Long press sent"; }
            catch (Exception ex) { HapticsStatus = "Error: " + ex.Message; }
        }

        [RelayCommand]
        private void HapticVibrate()
        {
            try { DeviceServiceLocator.Haptics.Vibrate(TimeSpan.FromMilliseconds(300)); HapticsStatus = "Vibrate 300ms sent"; }
            catch (Exception ex) { HapticsStatus = "Error: " + ex.Message; }
        }

        /// <summary>
        /// AllowConcurrentExecutions lets a second tap invoke the command while the first scan is
        /// still awaiting. That second invocation takes the cancel branch, while the first call
        /// finishes through its own handlers and finally block.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task NfcScanAsync()
        {
            if (IsNfcScanning)
            {
                DeviceServiceLocator.Nfc.StopScan();
                IsNfcScanning = false;
                NfcStatus = "Scan cancelled";
                return;
            }

            IsNfcScanning = true;
            NfcStatus = "Hold device near NFC tag…";
            // The 30-second timeout surfaces as OperationCanceledException, which is reported
            // below as "Scan timed out".
            _nfcCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            try
            {
                var result = await DeviceServiceLocator.Nfc.ScanAsync(_nfcCts.Token);
                // A null scan result means no tag was read; a non-null one is shown with its id,
                // its message if present, and whether it is writable.
                if (result is { } tag)
                {
                    NfcStatus = $"Tag: {tag.Id}" +
                                (tag.Message != null ? $"\n{tag.Message}" : "") +
                                (tag.IsWritable ? " (writable)" : " (read-only)");
                }
                else
                {
                    NfcStatus = "No tag detected";
                }
            }
            catch (OperationCanceledException) { NfcStatus = "Scan timed out"; }
            catch (Exception ex) { NfcStatus = "Error: " + ex.Message; }
            finally
            {
                IsNfcScanning = false;
                _nfcCts?.Dispose();
                _nfcCts = null;
            }
        }

        /// <summary>
        /// This is a plain RelayCommand, so the toolkit blocks a second run while a write is still
        /// pending, and there is no cancel-by-tap path.
        /// </summary>
        [RelayCommand]
        private async Task NfcWriteAsync()
        {
            var nfc = DeviceServiceLocator.Nfc;
            if (!nfc.IsSupported || !nfc.IsEnabled)
            {
                NfcStatus = "NFC not available";
                return;
            }

            NfcStatus = "Hold device near NFC tag to write…";
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                // The payload carries the current UTC time in the round-trip "O" format, so each
                // write differs from the last. A false result and a timeout are reported the same
                // way.
                bool ok = await nfc.WriteTextAsync($"UniversalApp test {DateTime.UtcNow:O}", cts.Token);
                NfcStatus = ok ? "Write successful!" : "Write failed or timed out";
            }
            catch (OperationCanceledException) { NfcStatus = "Write timed out — no tag detected"; }
            catch (Exception ex) { NfcStatus = "Write error: " + ex.Message; }
        }

        // ═══════════════════════════════════════════════════════════════════
        // NFC ID Card diagnostic
        // ═══════════════════════════════════════════════════════════════════

        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task IdCardQuickScanAsync()
        {
            // Same tap-again-to-cancel pattern as the tag scan, but it calls StopReading on the ID
            // card service and has no token source of its own to dispose.
            if (IsIdCardScanning)
            {
                DeviceServiceLocator.NfcIdCard.StopReading();
                IsIdCardScanning = false;
                IdCardScanStatus = "Scan cancelled";
                return;
            }

            var svc = DeviceServiceLocator.NfcIdCard;

            if (!svc.IsSupported)
            {
                IdCardScanStatus = "FAIL: NFC ID Card not supported on this device";
                return;
            }

            IsIdCardScanning = true;
            IdCardScanStatus = "Hold ID card against device…";
            // The stopwatch times the whole card read, and the elapsed milliseconds appear in both
            // the success and failure messages.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            try
            {
                // ── QUICK SCAN: no key, no photo ──
                var outcome = await svc.ReadIdCardAsync(null, false, cts.Token);
                sw.Stop();

                if (outcome.Success && outcome.Card is { } c)
                {
                    IdCardScanStatus = $"OK: Card detected + read in {sw.ElapsedMilliseconds}ms\n" +
                                       $"Name: {c.FirstName} {c.LastName}\n" +
                                       $"Doc: {c.DocumentNumber}";
                }
                else
                {
                    // A failed outcome may leave ErrorCode or Phase null, so both fall back to
                    // "unknown". The result is a message such as "[code] (1200ms) phase: unknown".
                    var code = outcome.ErrorCode ?? "unknown";
                    var phase = outcome.Phase ?? "unknown";
                    IdCardScanStatus = $"[{code}] ({sw.ElapsedMilliseconds}ms) phase: {phase}\n{outcome.ErrorMessage}";
                }
            }
            catch (OperationCanceledException)
            {
                IdCardScanStatus = "Timed out (30s) — no tag detected.\nCheck: Info.plist has iso7816.select-identifiers with A0000002471001";
            }
            catch (Exception ex)
            {
                sw.Stop();
                IdCardScanStatus = $"Error ({sw.ElapsedMilliseconds}ms): {ex.Message}";
            }
            finally { IsIdCardScanning = false; }
        }

        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task IdCardFullReadAsync()
        {
            if (IsIdCardFullReading)
            {
                DeviceServiceLocator.NfcIdCard.StopReading();
                IsIdCardFullReading = false;
                IdCardFullReadStatus = "Cancelled";
                return;
            }

            // Null inputs become empty strings, and the surrounding whitespace is trimmed before
            // the length checks below.
            var doc = IdCardDocNumber?.Trim() ?? "";
            var dob = IdCardDob?.Trim() ?? "";
            var exp = IdCardExpiry?.Trim() ?? "";

            // Only lengths are checked. The document number needs at least one character, and both
            // dates need exactly six, so "900115" passes while "90-01-15" (eight characters) or an
            // empty field stops here before any NFC access.
            if (doc.Length < 1 || dob.Length != 6 || exp.Length != 6)
            {
                IdCardFullReadStatus = "Enter document number, DOB (YYMMDD), and expiry (YYMMDD).\n" +
                                        "Use 'Scan Card' to auto-fill from a photo.";
                return;
            }

            var svc = DeviceServiceLocator.NfcIdCard;
            if (!svc.IsSupported)
            {
                IdCardFullReadStatus = "FAIL: NFC ID Card not supported";
                return;
            }

            IsIdCardFullReading = true;
            IdCardFullReadStatus = "Hold ID card against device…";
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The full read allows 60 seconds, twice the quick scan's 30, and the timeout message
            // below reflects that.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

            // The key is built from the trimmed values validated above, so what is sent to the
            // card matches what the user saw accepted.
            var key = new MrzKeyInfo(doc, dob, exp);

            try
            {
                // ── FULL READ: card data including photo ──
                var outcome = await svc.ReadIdCardAsync(key, true, cts.Token);
                sw.Stop();

                if (outcome.Success && outcome.Card is { } card)
                {
                    IdCardPhotoBase64 = card.PhotoBase64;
                    // The photo itself is not printed; only its base64 length is reported, or
                    // "none" when the card returned no photo.
                    IdCardFullReadStatus = $"SUCCESS ({sw.ElapsedMilliseconds}ms)\n" +
                                            $"Name: {card.FirstName} {card.LastName}\n" +
                                            $"Doc#: {card.DocumentNumber}\n" +
                                            $"Nationality: {card.Nationality}\n" +
                                            $"DOB: {card.DateOfBirth}\n" +
                                            $"Gender: {card.Gender}\n" +
                                            $"Expiry: {card.ExpiryDate}\n" +
                                            $"Issuer: {card.IssuingCountry}\n" +
                                            $"Photo: {(card.PhotoBase64 != null ? $"{card.PhotoBase64.Length} chars base64" : "none")}";
                }
                else
                {
                    var code = outcome.ErrorCode ?? "unknown";
                    var phase = outcome.Phase ?? "unknown";
                    IdCardFullReadStatus = $"FAIL [{code}] ({sw.ElapsedMilliseconds}ms) phase: {phase}\n{outcome.ErrorMessage}";
                }
            }
            catch (OperationCanceledException)
            {
                IdCardFullReadStatus = "Timed out (60s) — no tag detected or card removed too early.";
            }
            catch (Exception ex)
            {
                sw.Stop();
                IdCardFullReadStatus = $"Error ({sw.ElapsedMilliseconds}ms):\n{ex.Message}";
            }
            finally { IsIdCardFullReading = false; }
        }

        [RelayCommand]
        private async Task IdCardScanMrzAsync()
        {
            // The earlier message is cleared first. The finally block below resets the processing
            // flag on every exit, including the early returns.
            IdCardOcrStatus = "";
            IsIdCardOcrProcessing = true;

            try
            {
                var camera = DeviceServiceLocator.Camera;
                if (!camera.IsSupported)
                {
                    IdCardOcrStatus = "Camera not available on this device.";
                    return;
                }

                IdCardOcrStatus = "Opening camera…";
                // A null result is treated as the user cancelling the capture, and processing
                // stops there.
                var photoBytes = await camera.CapturePhotoAsync(false);
                if (photoBytes == null)
                {
                    IdCardOcrStatus = "Photo cancelled.";
                    return;
                }

                var ocr = DeviceServiceLocator.TextRecognition;
                if (!ocr.IsSupported)
                {
                    IdCardOcrStatus = "OCR not available. Enter MRZ data manually.";
                    return;
                }

                IdCardOcrStatus = "Detecting MRZ text…";
                var lines = await ocr.RecognizeTextAsync(photoBytes);

                // An empty recognition result is caught here, so the parser never receives an
                // empty line array.
                if (lines.Length == 0)
                {
                    IdCardOcrStatus = "No text detected. Retake with MRZ lines visible.";
                    return;
                }

                // A null parse means no MRZ was found. Otherwise, missing parsed fields become
                // empty strings, which the length checks in IdCardFullReadAsync will then reject.
                var parsed = MrzParser.Parse(lines);
                if (parsed != null)
                {
                    IdCardDocNumber = parsed.DocumentNumber ?? "";
                    IdCardDob = parsed.DateOfBirth ?? "";
                    IdCardExpiry = parsed.ExpiryDate ?? "";
                    // Fields are filled even when the checksums fail; only the status text warns,
                    // so the user can correct the values before reading.
                    var checksOk = parsed.ChecksumsValid ? "✅" : "⚠️ checksums failed";
                    IdCardOcrStatus = $"MRZ detected: {parsed.FirstName} {parsed.LastName} | Doc# {parsed.DocumentNumber} {checksOk}";
                }
                else
                {
                    IdCardOcrStatus = "MRZ not found in photo. Ensure the bottom of the card is visible.";
                }
            }
            catch (Exception ex)
            {
                IdCardOcrStatus = $"OCR error: {ex.Message}";
            }
            finally
            {
                IsIdCardOcrProcessing = false;
            }
        }

        /// <summary>
        /// Stops the sensors only if they are running, using the toggle's stop branch so the
        /// readouts are reset as well. It also stops any pending tag scan and disposes its timeout
        /// source.
        /// </summary>
        public void Cleanup()
        {
            if (IsSensorsRunning) ToggleSensors();
            if (IsNfcScanning) DeviceServiceLocator.Nfc.StopScan();
            _nfcCts?.Dispose();
        }
    }
}
