using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Models;

namespace App.Services
{
    /// <summary>
    /// Which product a provisioned device actually is, worked out from the catalogue.
    ///
    /// The provisioning state carries no product; the catalogue row's Interactive flag tells a
    /// Concierge kiosk from a Signage display.
    /// </summary>
    public static class KioskProduct
    {
        /// <summary>The product a catalogue row belongs to.</summary>
        public static KioskKind? KindFor(SignageScreen screen) =>
            screen == null
                ? null
                : (screen.Interactive ? KioskKind.Concierge : KioskKind.Signage);

        /// <summary>
        /// The catalogue row for a device, or null when the answer is not unambiguous.
        ///
        /// Serving the wrong kiosk is worse than serving the default, so two rows for one id
        /// resolve to nothing rather than to whichever came first.
        /// </summary>
        public static SignageScreen RowFor(IEnumerable<SignageScreen> screens, string deviceId)
        {
            // A null list or a blank id yields no row, so nothing switches.
            if (screens == null || string.IsNullOrWhiteSpace(deviceId)) return null;

            // Two matches are enough to tell one row from many, so the rest of the list is never
            // enumerated. Ids compare case-insensitively.
            var matches = screens
                .Where(s => string.Equals(s.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToList();

            // Zero matches and two or more both give null.
            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// True when a resolved product means the running shell should be swapped.
        /// A null answer switches nothing, and the current product stands.
        /// </summary>
        public static bool ShouldSwitch(KioskKind current, KioskKind? resolved) =>
            resolved.HasValue && resolved.Value != current;

        /// <summary>
        /// How the product is worked out — a seam for the one network call, so the rule that calls
        /// it is testable without reaching the backend. Production asks ApiService.
        /// </summary>
        public static Func<string, Task<KioskKind?>> Resolver { get; set; } = DefaultResolveAsync;

        /// <summary>
        /// Restores the real resolver; a test that substitutes one must leave the next test its own.
        /// </summary>
        public static void ResetResolver() => Resolver = DefaultResolveAsync;

        /// <summary>
        /// The product a device's catalogue row names. Null when the request cannot be answered or
        /// the row cannot be pinned down — and a read that cannot be answered must never switch a
        /// display that is working.
        /// </summary>
        private static async Task<KioskKind?> DefaultResolveAsync(string deviceId)
        {
            // Any failure, including from the network, becomes null, so ShouldSwitch keeps the
            // running product.
            try
            {
                // When the row is missing or ambiguous, KindFor receives null and returns null.
                return KindFor(RowFor(await ApiService.Instance.GetSignageScreensAsync(), deviceId));
            }
            catch (Exception ex)
            {
                AppLog.Instance.Info("Kiosk", $"Could not resolve the kiosk product for {deviceId}: " + ex.Message);
                return null;
            }
        }
    }
}
