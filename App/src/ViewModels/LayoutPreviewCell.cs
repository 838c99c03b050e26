namespace App.ViewModels;

/// <summary>
/// One cell of a zone's 3x3 layout — pure data, no Avalonia types. Position mirrors
/// the server's gridPositionEnum: 1=TopLeft, 2=TopCenter, 3=TopRight, 4=CenterLeft,
/// 5=Center, 6=CenterRight, 7=BottomLeft, 8=BottomCenter, 9=BottomRight, so the grid
/// iterates 1..9 and is the ONE renderer for both a local layout and a remote preview.
/// </summary>
public sealed record LayoutPreviewCell(int Position, string Label, bool HasTile);
