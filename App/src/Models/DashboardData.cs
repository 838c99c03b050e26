namespace App.Models
{
    // The user's composed dashboard: the tile list in display order.
    public record DashboardData(UserInfo User, List<ModuleTile> Modules);
}
