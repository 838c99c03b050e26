/*
 * Runs a visitor check-in as a step index: confirmation (0), ID photo with optional MRZ text
 * recognition (1), NFC chip read (2) and finished (3). Commands move CurrentStep forward or back,
 * and the IsStep flags follow it for the UI. The camera bytes go through OCR into the editable MRZ
 * fields, those fields become the NFC keys, and the NFC result or captured photo is written into
 * the shared VisitorProfile. Every check-in path ends in PerformCheckInAsync, which moves to step
 * 3 only when the server returns a result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Services;
using App.Services.DeviceServices;
using App.Helpers;
using App.Navigation;

namespace App.ViewModels;

/// <summary>
/// Multi-step visitor check-in flow.
/// Step 0 — Confirm visitor (pre-filled from scan, or verify manual entry)
/// Step 1 — Take photo of ID card
/// Step 2 — Read NFC chip on ID card (optional)
/// Step 3 — Done
/// </summary>
public partial class VisitorCheckInViewModel : ObservableObject, IRoutable
{
    /// <summary>
    /// The profile is changed in place by several methods, and `readonly` only stops the reference
    /// from being replaced. The computed display properties that read it need manual
    /// OnPropertyChanged calls after each change.
    /// </summary>
    private readonly VisitorProfile _visitor;

    // ── Step state ──
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStepConfirm))]
    [NotifyPropertyChangedFor(nameof(IsStepPhoto))]
    [NotifyPropertyChangedFor(nameof(IsStepNfc))]
    [NotifyPropertyChangedFor(nameof(IsStepDone))]
    private int _currentStep;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    // ── Step 0: Confirm info ──
    public string VisitorName => $"{_visitor.VisitorFirstName} {_visitor.VisitorLastName}".Trim();
    public string VisitorCompany => _visitor.VisitorCompany ?? "";
    public string HostName => $"{_visitor.HostFirstName} {_visitor.HostLastName}".Trim();
    public string VisitPurpose => _visitor.Purpose;
    public string CheckInCode => _visitor.CheckInCode;
    public string? PhotoBase64 => _visitor.PhotoBase64;
    public bool HasPhoto => _visitor.HasPhoto;
    public string Initials => _visitor.Initials;

    // ── Step 1: Photo capture + OCR ──
    [ObservableProperty]
    private string? _capturedPhotoBase64;

    [ObservableProperty]
    private bool _hasCapturedPhoto;

    [ObservableProperty]
    private bool _isOcrProcessing;

    [ObservableProperty]
    private string? _ocrStatusText;

    [ObservableProperty]
    private bool _mrzDetected;

    [ObservableProperty]
    private string? _mrzName;

    [ObservableProperty]
    private string? _mrzNationality;

    // ── MRZ data editable fields (used for NFC BAC keys) ──
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMrzData))] private string _mrzDocNumber = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMrzData))] private string _mrzDateOfBirth = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMrzData))] private string _mrzExpiryDate = "";

    /// <summary>
    /// This is true only when all three fields hold non-whitespace text, so a document number of "
    /// " fails. The NotifyPropertyChangedFor attributes on each field keep it current, and
    /// ProceedToNfcScan uses it as its gate.
    /// </summary>
    public bool HasMrzData =>
        !string.IsNullOrWhiteSpace(MrzDocNumber) &&
        !string.IsNullOrWhiteSpace(MrzDateOfBirth) &&
        !string.IsNullOrWhiteSpace(MrzExpiryDate);

    // ── Step 2: NFC scan ──
    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private string _scanStatusText = "Hold your phone against the ID card";

    [ObservableProperty]
    private bool _hasIdCardResult;

    [ObservableProperty]
    private string? _idCardName;

    [ObservableProperty]
    private string? _idCardNationality;

    [ObservableProperty]
    private string? _idCardDocNumber;

    [ObservableProperty]
    private string? _idCardDateOfBirth;

    [ObservableProperty]
    private string? _idCardPhotoBase64;

    [ObservableProperty]
    private bool _hasIdCardPhoto;

    // ── Step 3: Complete ──
    [ObservableProperty]
    private bool _isCheckedIn;

    // ── NFC scan state ──
    private IdCardResult? _idCardResult;
    /// <summary>
    /// A new source is created for each StartNfcScan call, so CancelNfcScan only cancels the most
    /// recent scan.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    // ── Camera state ──
    private byte[]? _capturedPhotoBytes;

    // ── Visibility helpers ──
    public bool IsStepConfirm => CurrentStep == 0;
    public bool IsStepPhoto => CurrentStep == 1;
    public bool IsStepNfc => CurrentStep == 2;
    public bool IsStepDone => CurrentStep == 3;
    public bool IsCameraSupported => DeviceServiceLocator.Camera.IsSupported;
    public bool IsNfcIdCardSupported => DeviceServiceLocator.NfcIdCard.IsSupported;
    public bool IsOcrSupported => DeviceServiceLocator.TextRecognition.IsSupported;
    /// <summary>
    /// Reading any of these support flags queries DeviceServiceLocator on every access, so the
    /// values are never cached.
    /// </summary>
    public bool CanScanIdCard => IsCameraSupported || IsNfcIdCardSupported;

    public RouteInfo Route { get; }

    public VisitorCheckInViewModel(VisitorProfile visitor)
    {
        _visitor = visitor;

        // The route key is built from the visitor Id, with the visitor detail route as its parent.
        // For example, Id "42" gives "visitorCheckIn:42". A null Id concatenates as an empty
        // string.
        Route = new RouteInfo("visitorCheckIn:" + visitor.Id, "visitorDetail:" + visitor.Id,
            PageType.EntitySubPage, HeaderMode.InApp, title: "Check In Visitor");
    }

    // ════════════════════════════════════════════════════════════════
    // STEP 0 COMMANDS — Confirm visitor info
    // ════════════════════════════════════════════════════════════════

    [RelayCommand]
    private void ProceedToIdCapture()
    {
        CurrentStep = 1;
        ErrorMessage = null;
    }

    [RelayCommand]
    private async Task QuickCheckIn()
    {
        // This skips both the photo and NFC steps and checks the visitor in straight from step 0.
        await PerformCheckInAsync();
    }

    // ════════════════════════════════════════════════════════════════
    // STEP 1 COMMANDS — Photo capture + OCR
    // ════════════════════════════════════════════════════════════════

    [RelayCommand]
    private async Task CaptureIdPhoto()
    {
        ErrorMessage = null;

        try
        {
            var photoBytes = await DeviceServiceLocator.Camera.CapturePhotoAsync();
            // The bytes are stored before the null check. A cancelled capture therefore leaves
            // _capturedPhotoBytes null while CapturedPhotoBase64 and HasCapturedPhoto keep any
            // earlier photo. SkipNfcAndCheckIn then skips the upload but still applies that
            // earlier base64 photo.
            _capturedPhotoBytes = photoBytes;

            if (_capturedPhotoBytes == null)
            {
                // User cancelled
                return;
            }

            // Compression happens first, so the stored base64 and the OCR input are both the
            // compressed bytes.
            _capturedPhotoBytes = ImageHelper.CompressForStorage(_capturedPhotoBytes);
            CapturedPhotoBase64 = Convert.ToBase64String(_capturedPhotoBytes);
            HasCapturedPhoto = true;

            // Run OCR to extract MRZ data
            if (IsOcrSupported)
            {
                // RunOcrAsync catches its own exceptions, so OCR failures appear in OcrStatusText
                // and never as the camera error below.
                await RunOcrAsync(_capturedPhotoBytes);
            }
            else
            {
                OcrStatusText = "Automatic text detection not available. Please enter the MRZ data manually from the bottom of the ID card.";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Camera error: {ex.Message}";
        }
    }

    /// <summary>
    /// This fills the MRZ fields from recognized text. On failure it only changes the status and
    /// MrzDetected, so any values the user already typed stay in place.
    /// </summary>
    private async Task RunOcrAsync(byte[] imageData)
    {
        IsOcrProcessing = true;
        OcrStatusText = "Detecting MRZ text...";

        try
        {
            var textLines = await DeviceServiceLocator.TextRecognition.RecognizeTextAsync(imageData);

            if (textLines.Length == 0)
            {
                OcrStatusText = "No text detected. Please enter the MRZ data manually from the bottom of the ID card.";
                MrzDetected = false;
                return;
            }

            // A null result is treated as "no MRZ found", which is different from the empty-text
            // case above.
            var mrz = MrzParser.Parse(textLines);

            if (mrz != null)
            {
                // Missing parts become empty strings, so HasMrzData stays false until the user
                // fills them in.
                MrzDocNumber = mrz.DocumentNumber ?? "";
                MrzDateOfBirth = mrz.DateOfBirth ?? "";
                MrzExpiryDate = mrz.ExpiryDate ?? "";
                MrzName = $"{mrz.FirstName} {mrz.LastName}".Trim();
                MrzNationality = mrz.Nationality;
                MrzDetected = true;
                // Fields are filled even when the checksums fail. The user is only warned to
                // verify them.
                OcrStatusText = mrz.ChecksumsValid
                    ? "MRZ detected — checksums verified."
                    : "MRZ detected — checksums failed. Please verify the data.";
            }
            else
            {
                OcrStatusText = "MRZ not detected in photo. Please enter the data manually, or retake the photo ensuring the MRZ lines at the bottom of the card are clearly visible.";
                MrzDetected = false;
            }
        }
        catch (Exception ex)
        {
            OcrStatusText = $"Text detection failed: {ex.Message}. Please enter MRZ data manually.";
            MrzDetected = false;
        }
        finally
        {
            // This runs on every exit, including the early return for empty text.
            IsOcrProcessing = false;
        }
    }

    [RelayCommand]
    private void ProceedToNfcScan()
    {
        if (!HasMrzData)
        {
            // The user stays on step 1 and sees this message until all three MRZ fields hold text.
            ErrorMessage = "Please fill in Document Number, Date of Birth, and Expiry Date to proceed with NFC scanning.";
            return;
        }

        ErrorMessage = null;
        CurrentStep = 2;
    }

    [RelayCommand]
    private async Task SkipNfcAndCheckIn()
    {
        // Save captured photo even without NFC
        if (_capturedPhotoBytes != null && _visitor.Id != null)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Saving ID card photo...";

                // Only the photo and MRZ fields are sent. Blank fields become null and the others
                // are trimmed. Names are not included because only the chip read supplies them.
                var idCard = new IdCardResult
                {
                    DocumentNumber = string.IsNullOrWhiteSpace(MrzDocNumber) ? null : MrzDocNumber.Trim(),
                    Nationality = MrzNationality,
                    DateOfBirth = string.IsNullOrWhiteSpace(MrzDateOfBirth) ? null : MrzDateOfBirth.Trim(),
                    ExpiryDate = string.IsNullOrWhiteSpace(MrzExpiryDate) ? null : MrzExpiryDate.Trim(),
                    PhotoBase64 = CapturedPhotoBase64
                };

                // Because of the empty catch below, a failed upload does not stop the check-in.
                await ApiService.Instance.UpdateVisitorIdCardAsync(_visitor.Id, idCard);
            }
            catch
            {
                // Non-fatal
            }
            finally
            {
                IsBusy = false;
            }
        }

        // Apply captured photo to visitor
        if (CapturedPhotoBase64 != null)
        {
            // The local profile gets the captured photo whether or not the upload succeeded. The
            // computed properties are raised because they read the profile directly.
            _visitor.PhotoBase64 = CapturedPhotoBase64;
            OnPropertyChanged(nameof(HasPhoto));
            OnPropertyChanged(nameof(PhotoBase64));
            OnPropertyChanged(nameof(Initials));
        }

        await PerformCheckInAsync();
    }

    // ════════════════════════════════════════════════════════════════
    // STEP 2 COMMANDS — NFC scan
    // ════════════════════════════════════════════════════════════════

    [RelayCommand]
    private async Task StartNfcScan()
    {
        if (!IsNfcIdCardSupported)
        {
            ErrorMessage = "NFC is not supported on this device.";
            return;
        }

        IsScanning = true;
        ScanStatusText = "Authenticating with ID card chip...\nHold your phone against the card.";
        ErrorMessage = null;
        // Resetting this flag hides the earlier chip result in the UI while the new scan runs.
        HasIdCardResult = false;

        _scanCts = new CancellationTokenSource();
        try
        {
            // The three trimmed MRZ values are the chip access keys. The three values must already
            // be present, because ProceedToNfcScan gated entry on HasMrzData.
            var keyInfo = new MrzKeyInfo(MrzDocNumber.Trim(), MrzDateOfBirth.Trim(), MrzExpiryDate.Trim());
            // A failure arrives either as an unsuccessful outcome, shown only in ScanStatusText,
            // or as an exception, shown in ErrorMessage.
            var outcome = await DeviceServiceLocator.NfcIdCard.ReadIdCardAsync(keyInfo, true, _scanCts.Token);

            if (outcome.Success && outcome.Card != null)
            {
                _idCardResult = outcome.Card;
                IdCardName = $"{_idCardResult.FirstName} {_idCardResult.LastName}".Trim();
                IdCardNationality = _idCardResult.Nationality;
                IdCardDocNumber = _idCardResult.DocumentNumber;
                IdCardDateOfBirth = _idCardResult.DateOfBirth;
                IdCardPhotoBase64 = _idCardResult.PhotoBase64;
                // This flag lets the view show the chip photo only when the card supplied one.
                HasIdCardPhoto = _idCardResult.PhotoBase64 != null;
                HasIdCardResult = true;
                ScanStatusText = "ID card chip read successfully!";
            }
            else
            {
                var errMsg = outcome.ErrorMessage ?? "Unknown error";
                // The phase suffix is added only when the outcome reports a phase. For example,
                // error "Timeout" with phase "auth" gives "NFC failed: Timeout [phase: auth]"
                // followed by the retry hint.
                var phaseTag = outcome.Phase != null ? $" [phase: {outcome.Phase}]" : "";
                ScanStatusText = $"NFC failed: {errMsg}{phaseTag}\nTry again, or skip this step.";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"NFC scan failed: {ex.Message}";
            ScanStatusText = "Scan failed. Try again, or skip.";
        }
        finally
        {
            // This runs whether the scan succeeds, fails or throws, so the UI never stays in the
            // scanning state.
            IsScanning = false;
        }
    }

    [RelayCommand]
    private void CancelNfcScan()
    {
        // This cancels the token and tells the reader to stop. If ReadIdCardAsync then throws,
        // StartNfcScan's catch replaces "Scan cancelled." with its own failure text.
        _scanCts?.Cancel();
        DeviceServiceLocator.NfcIdCard.StopReading();
        IsScanning = false;
        ScanStatusText = "Scan cancelled.";
    }

    [RelayCommand]
    private async Task ConfirmAndCheckIn()
    {
        // Save ID card data
        if (_idCardResult != null && _visitor.Id != null)
        {
            // Unlike the skip path, a failed save here stops the check-in and keeps the user on
            // step 2 with the error shown.
            try
            {
                IsBusy = true;
                StatusMessage = "Saving ID card data...";
                await ApiService.Instance.UpdateVisitorIdCardAsync(_visitor.Id, _idCardResult);
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to save ID card data: {ex.Message}";
                IsBusy = false;
                return;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // Apply card data to visitor
        ApplyCardDataToVisitor();

        // Card data is applied to the local profile before check-in, so step 3 shows the name and
        // photo from the chip.
        await PerformCheckInAsync();
    }

    [RelayCommand]
    private async Task SkipNfcFromStep2()
    {
        // This reuses the step-1 skip path, so the captured photo and MRZ fields are still
        // uploaded when present.
        await SkipNfcAndCheckIn();
    }

    [RelayCommand]
    private void BackToPhoto()
    {
        // Going back keeps the photo and MRZ fields, so the user can correct the keys and retry
        // NFC.
        CurrentStep = 1;
        ErrorMessage = null;
    }

    // ════════════════════════════════════════════════════════════════
    // HELPERS
    // ════════════════════════════════════════════════════════════════

    private void ApplyCardDataToVisitor()
    {
        // Only non-blank names and a non-null photo replace profile values. Host, company and
        // purpose are never touched.
        if (_idCardResult == null) return;

        if (!string.IsNullOrWhiteSpace(_idCardResult.FirstName))
            _visitor.VisitorFirstName = _idCardResult.FirstName!;
        if (!string.IsNullOrWhiteSpace(_idCardResult.LastName))
            _visitor.VisitorLastName = _idCardResult.LastName!;
        if (_idCardResult.PhotoBase64 != null)
            _visitor.PhotoBase64 = _idCardResult.PhotoBase64;

        // These notifications are needed because the display properties are computed from the
        // profile and raise no change events of their own.
        OnPropertyChanged(nameof(VisitorName));
        OnPropertyChanged(nameof(HasPhoto));
        OnPropertyChanged(nameof(PhotoBase64));
        OnPropertyChanged(nameof(Initials));
    }

    /// <summary>
    /// This is the shared end of every check-in command. IsBusy is set for the duration and cleared
    /// in the finally block.
    /// </summary>
    private async Task PerformCheckInAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = "Checking in visitor...";

        try
        {
            // The visitor Id and CheckInCode are sent. Any edits made to the profile are not part
            // of this call.
            var result = await ApiService.Instance.CheckInVisitorAsync(_visitor.Id, _visitor.CheckInCode);

            if (result != null)
            {
                _visitor.Status = result.Status;
                // A photo returned by the server wins. Otherwise the local photo is kept, such as
                // the one set from the card or the camera.
                _visitor.PhotoBase64 = result.PhotoBase64 ?? _visitor.PhotoBase64;
                IsCheckedIn = true;
                StatusMessage = "Visitor checked in successfully!";
                // Only a non-null result reaches step 3. A null result or an exception leaves the
                // user on the current step with the error shown.
                CurrentStep = 3;
            }
            else
            {
                // This uses ErrorMessage, so the user stays on the current step and can retry.
                ErrorMessage = "Check-in returned no result. The visitor may already be checked in.";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Check-in failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Done()
    {
        // This leaves the flow through NavigationService, normally to the parent route set in the
        // constructor.
        NavigationService.Instance.GoBack();
    }
}
