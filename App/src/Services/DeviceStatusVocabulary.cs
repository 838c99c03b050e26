using System;

namespace App.Services
{
    /// <summary>
    /// The one vocabulary a device's reported status is allowed to take, whatever a caller has typed.
    ///
    /// Raw input — "Active", "connected", "Disabled" and the like — is run through Normalize before it
    /// is stored, compared, or shown.
    /// </summary>
    public static class DeviceStatusVocabulary
    {
        public const string Online = "Online";
        public const string Offline = "Offline";
        public const string Error = "Error";
        public const string Maintenance = "Maintenance";
        /// <summary>
        /// Auto is recognised but is not in Settable, so an operator cannot choose it per device.
        /// </summary>
        public const string Auto = "Auto";

        /// <summary>What a status the vocabulary cannot place (NULL, "") reads as.</summary>
        public const string Unknown = "Unknown";

        /// <summary>The values an operator can select for one device.</summary>
        public static readonly string[] Settable = new[]
        {
            Online, Offline, Error, Maintenance,
        };

        /// <summary>Maps a raw status — any case, including "Active" — to its canonical value.</summary>
        public static string Normalize(string raw)
        {
            // Null, empty or whitespace-only input becomes Unknown.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Unknown;
            }

            // Trimmed and lower-cased first, so " ACTIVE " maps to Online.
            switch (raw.Trim().ToLowerInvariant())
            {
                case "online": case "active": case "connected": case "enabled":
                    return Online;
                case "offline": case "disconnected": case "disabled":
                    return Offline;
                case "failure": case "error": case "fault":
                    return Error;
                case "maintenance":
                    return Maintenance;
                case "auto":
                    return Auto;
                // Any other spelling, such as "standby", becomes Unknown rather than a guess.
                default:
                    return Unknown;
            }
        }
    }
}
