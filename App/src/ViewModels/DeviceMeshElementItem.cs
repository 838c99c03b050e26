/*
 * Holds an immutable pair of an integer index and a string label.
 */
using App.Services;
using Avalonia;
using Avalonia.Controls;
using App.ViewModels.Dialogs;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Mapsui;

namespace App.ViewModels;

/// <summary>
/// As a record, two items are equal when both Index and Label match.
/// </summary>
public sealed record DeviceMeshElementItem(int Index, string Label);
