using System;
using System.IO;
using System.Text.Json;

namespace App.Services
{
    /// <summary>
    /// Persists the kiosk state (org ID + device ID) so the app can auto-resume
    /// into kiosk mode on restart without requiring the user to log in again.
    ///
    /// Stored in %LocalAppData%\UniversalApp\kiosk-state.json.
    /// </summary>
    public static class KioskStateService
    {
        /// <summary>
        /// This is the same folder the dashboard module cache uses.
        /// </summary>
        private static readonly string StateDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "UniversalApp");

        /// <summary>
        /// Holds a single device's state; each Save replaces the whole file.
        /// </summary>
        private static readonly string StateFile = Path.Combine(StateDir, "kiosk-state.json");

        /// <summary>
        /// Saves the active kiosk state to disk.
        /// Called when a device key is activated and kiosk mode begins.
        /// </summary>
        public static void Save(string organizationId, string deviceId, string deviceName,
                                KioskKind kind = KioskKind.Visitation, string baseUrl = null)
        {
            try
            {
                // The folder is created first, so the first save on a fresh install does not
                // throw.
                Directory.CreateDirectory(StateDir);
                // Kind is stored as the enum name, for example "Concierge", and read back through
                // KioskHosts.Parse.
                var state = new KioskState
                {
                    OrganizationId = organizationId,
                    DeviceId = deviceId,
                    DeviceName = deviceName,
                    Kind = kind.ToString(),
                    BaseUrl = baseUrl,
                };
                var json = JsonSerializer.Serialize(state);
                File.WriteAllText(StateFile, json);
                Console.WriteLine($"[KIOSK] State saved: org={organizationId}, device={deviceId}, kind={kind}");
            }
            catch (Exception ex)
            {
                // Failures are only logged. The caller is not told, and the next Load finds the
                // earlier file or none.
                Console.WriteLine($"[KIOSK] Failed to save state: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the last saved kiosk state. Returns null if no state file exists
        /// or the file is corrupt.
        /// </summary>
        public static KioskState Load()
        {
            try
            {
                // No file means the device is not provisioned, so Load returns null.
                if (!File.Exists(StateFile)) return null;
                var json = File.ReadAllText(StateFile);
                var state = JsonSerializer.Deserialize<KioskState>(json);
                // Both ids are required. DeviceName, Kind and BaseUrl may be absent and fall back
                // to their defaults.
                if (state == null || string.IsNullOrWhiteSpace(state.OrganizationId) ||
                    string.IsNullOrWhiteSpace(state.DeviceId))
                    return null;
                Console.WriteLine($"[KIOSK] State loaded: org={state.OrganizationId}, device={state.DeviceId}, kind={state.ResolvedKind}");
                return state;
            }
            catch (Exception ex)
            {
                // Unreadable or malformed JSON ends up here and is treated like a missing file.
                Console.WriteLine($"[KIOSK] Failed to load state: {ex.Message}");
                return null;
            }
        }

        /// <summary>Clears the saved kiosk state, e.g. on explicit exit.</summary>
        public static void Clear()
        {
            try
            {
                // A missing file is not an error; Clear is then a no-op.
                if (File.Exists(StateFile))
                {
                    File.Delete(StateFile);
                    Console.WriteLine("[KIOSK] State cleared.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[KIOSK] Failed to clear state: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// What a provisioned device is and where it shows.
    ///
    /// A file without a kind or base URL is read back as a Visitation kiosk on the default host.
    /// </summary>
    public class KioskState
    {
        /// <summary>
        /// These default to empty, so a file missing either field loads as blank, which Load
        /// rejects.
        /// </summary>
        public string OrganizationId { get; set; } = "";
        public string DeviceId { get; set; } = "";
        /// <summary>
        /// May be null; Load does not require it.
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>The KioskKind name written by the shell that provisioned the device.</summary>
        public string Kind { get; set; }

        /// <summary>
        /// The host the right pane points at. When absent, the kind's default host is used.
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>The kind this device was provisioned for, defaulting to Visitation.</summary>
        public KioskKind ResolvedKind => KioskHosts.Parse(Kind);

        /// <summary>Where the right pane sits: the provisioned host, or the default host for the kind when there was none.</summary>
        public string ResolvedBaseUrl =>
            string.IsNullOrWhiteSpace(BaseUrl) ? KioskHosts.BaseUrlFor(ResolvedKind) : BaseUrl;
    }
}
