namespace App.Models
{
    // Response body of GET /api/dashboard-modules: which modules the
    // viewer's dashboard settings screen offers and whether they've
    // customised.
    public class DashboardModulesResponse
    {
        public List<string> Modules { get; set; } = new();

        /// <summary>
        /// Stays null when the body omits it, unlike Modules, which defaults to an empty list.
        /// </summary>
        public List<string>? NavModules { get; set; }

        public string UserId { get; set; } = "";

        public string OrganizationId { get; set; } = "";

        public DateTime? UpdatedAt { get; set; }
    }
}
