namespace App.Models
{
    // DTO populated from the /user/info JSON response.
    public record UserInfo(
        string Id,
        string DisplayName,
        string? Email,
        string Role,
        string? AvatarUrl);
}
