namespace App.Navigation;

/// <summary>
/// A page that can hold a navigation away (e.g. to ask about unsaved changes). Returns true when
/// it holds; it then calls <c>leave</c> itself once the user decides to go on.
/// </summary>
public interface IGuardsLeave
{
    bool HoldLeave(Action leave);
}
