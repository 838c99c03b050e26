namespace App.ViewModels;

/// <summary>The layout action an inline confirm is waiting on.</summary>
public enum ConciergeLayoutAction { Publish, Delete, Run }
