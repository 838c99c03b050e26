using System;

namespace App.Services
{
    /// <summary>
    /// The three kiosk products this app can serve, and nothing else.
    ///
    /// A kiosk device carries a host, one organization and one device identity, and its whole UI
    /// is that host's page.
    /// </summary>
    public enum KioskKind
    {
        /// <summary>Visitor check-in for touch screens.</summary>
        Visitation,
        /// <summary>Read-only digital sign on a TV. Non-interactive.</summary>
        Signage,
        /// <summary>Resident and guest services. Interactive.</summary>
        Concierge,
    }

    /// <summary>
    /// One place the kiosk hosts and the host query shape are spelled.
    /// </summary>
    public static class KioskHosts
    {
        public const string Visitation = "https://visitor.api.example";
        public const string Signage = "https://signage.api.example";
        public const string Concierge = "https://concierge.api.example";

        /// <summary>
        /// Any value outside the three named kinds falls back to the Visitation host.
        /// </summary>
        public static string BaseUrlFor(KioskKind kind)
        {
            switch (kind)
            {
                case KioskKind.Signage: return Signage;
                case KioskKind.Concierge: return Concierge;
                default: return Visitation;
            }
        }

        /// <summary>
        /// The URL the right pane sits on for a bound display: the host that serves its product, with
        /// the organization and device in the query — ?tenant_id=&device_id=.
        /// </summary>
        public static string BuildUrl(string baseUrl, string organizationId, string deviceId) =>
            $"{baseUrl.TrimEnd('/')}/?tenant_id={Uri.EscapeDataString(organizationId)}" +
            $"&device_id={Uri.EscapeDataString(deviceId)}";

        /// <summary>
        /// The base's trailing slash is trimmed and the ids are escaped. For example, ids "o 1" and
        /// "d/2" give "{base}/?tenant_id=o%201&amp;device_id=d%2F2".
        /// </summary>
        public static string BuildUrl(KioskKind kind, string organizationId, string deviceId) =>
            BuildUrl(BaseUrlFor(kind), organizationId, deviceId);

        /// <summary>
        /// The product a URL points at, for showing it back to an operator in words they recognise.
        /// A custom URL is reported as Visitation, which is what the state file defaults to when it
        /// names nothing.
        /// </summary>
        public static KioskKind KindFor(string baseUrl)
        {
            // Null or blank input counts as the default product.
            if (string.IsNullOrWhiteSpace(baseUrl)) return KioskKind.Visitation;

            // Only a trailing slash is ignored. A URL with a path or query appended no longer
            // matches and reads as Visitation.
            var normalized = baseUrl.TrimEnd('/');
            if (string.Equals(normalized, Signage, StringComparison.OrdinalIgnoreCase)) return KioskKind.Signage;
            if (string.Equals(normalized, Concierge, StringComparison.OrdinalIgnoreCase)) return KioskKind.Concierge;
            // Both the Visitation host and any custom host land here.
            return KioskKind.Visitation;
        }

        /// <summary>
        /// Parses the kind the state file stores. Anything unrecognised is Visitation, so an old
        /// state file keeps working and an edited one cannot invent a fourth host.
        /// </summary>
        public static KioskKind Parse(string name) =>
            Enum.TryParse(name, ignoreCase: true, out KioskKind kind) ? kind : KioskKind.Visitation;
    }
}
