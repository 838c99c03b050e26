namespace App.Navigation;

/// <summary>A page that puts its own action buttons into the shell header.</summary>
public interface IHeaderActionHost
{
    IReadOnlyList<HeaderAction> HeaderActions { get; }
}
