namespace App.Helpers;

/// <summary>
/// A DataContext told by <see cref="DragReorderBehavior"/> when a drag-reorder gesture starts and
/// ends, so it can hold back refreshes that would rebuild the list mid-drag.
/// </summary>
public interface IReorderableSurface
{
    void ReorderGestureStarted();
    void ReorderGestureEnded();
}
