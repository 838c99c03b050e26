using System;

namespace App.Services
{
    /// <summary>
    /// The modes a kiosk display's status can be in.
    /// </summary>
    /// <remarks>
    /// Auto is the default; a pinned mode is only reachable by an operator choosing it.
    /// </remarks>
    public enum KioskStatusMode
    {
        /// <summary>
        /// Auto is listed first, so default(KioskStatusMode) is Auto.
        /// </summary>
        Auto,
        Maintenance
    }

    /// <summary>
    /// What a kiosk device publishes as its own status, and what it reads back from the catalogue.
    ///
    /// Only the two values a display can prove — Online/Offline — are ever reported. A device the
    /// operator pinned for maintenance neither reports nor reconciles its status.
    /// </summary>
    public static class KioskDeviceStatus
    {
        public const string Auto = "Auto";
        public const string Maintenance = "Maintenance";
        public const string Online = "Online";
        public const string Offline = "Offline";

        /// <summary>The seed the device-sync function writes — neither a health state nor an operator's pin.</summary>
        private const string SeededFromIoTHub = "Enabled";

        /// <summary>
        /// Product markers, matched case-insensitively against DeviceType, Category and Product.
        /// </summary>
        private static readonly string[] ProductTokens = { "signage", "concierge", "visitation", "visitor terminal" };

        /// <param name="deviceType">Device.DeviceType from the catalogue.</param>
        /// <param name="category">Device.Category from the catalogue.</param>
        /// <param name="product">Device.Product from the catalogue.</param>
        public static bool IsKioskDevice(string deviceType, string category, string product)
        {
            // A substring match in any of the three fields is enough. For example, "Digital
            // Signage Panel" matches "signage".
            foreach (var token in ProductTokens)
            {
                if (Contains(deviceType, token)) return true;
                if (Contains(category, token)) return true;
                if (Contains(product, token)) return true;
            }
            return false;
        }

        /// <summary>Maps the operator's manual_status to the mode it asks for.</summary>
        public static KioskStatusMode ModeOf(string deviceStatus) =>
            string.Equals(deviceStatus?.Trim(), Maintenance, StringComparison.OrdinalIgnoreCase)
                ? KioskStatusMode.Maintenance
                : KioskStatusMode.Auto;

        /// <summary>
        /// The status this catalogue value means: Maintenance, Online, or Offline for anything else,
        /// including the device-sync seed.
        /// </summary>
        public static string EffectiveStatus(string deviceStatus)
        {
            // This check must come before Normalize, which maps "enabled" to Online. Without it, a
            // freshly synced device would read as Online.
            if (string.Equals(deviceStatus?.Trim(), SeededFromIoTHub, StringComparison.OrdinalIgnoreCase))
            {
                return Offline;
            }

            // Error, Auto and Unknown all read as Offline here.
            switch (DeviceStatusVocabulary.Normalize(deviceStatus))
            {
                case DeviceStatusVocabulary.Maintenance: return Maintenance;
                case DeviceStatusVocabulary.Online:      return Online;
                default:                                 return Offline;
            }
        }

        /// <summary>True when the operator pinned the device, so a display must not report or reconcile its status.</summary>
        public static bool IsPinnedForMaintenance(string deviceStatus) =>
            ModeOf(deviceStatus) == KioskStatusMode.Maintenance;

        /// <summary>
        /// The status a device reports in Auto mode: Online when the kiosk is active, Offline otherwise.
        /// </summary>
        public static string ReportedStatus(bool kioskActive) => kioskActive ? Online : Offline;

        /// <summary>
        /// A null field never matches.
        /// </summary>
        private static bool Contains(string haystack, string token) =>
            haystack != null &&
            haystack.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
