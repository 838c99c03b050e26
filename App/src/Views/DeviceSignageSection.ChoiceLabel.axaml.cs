/*
 * Builds the text element for a choice's label: 12-point text bound to the Label value, coloured
 * by the themed TextBrush resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using App.Helpers;
using App.Localization;
using App.Models;
using App.Services;
using Avalonia.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Platform.Storage;
using System.Collections.Concurrent;

namespace App.Views;

public partial class DeviceSignageSection : UserControl
{
    /// <summary>
    /// All three builders return a new TextBlock from one factory, so a change there alters each of
    /// them.
    /// </summary>
    private static Control BuildTextBlock() => CreateChoiceLabelText();

    private static Control BuildTextBlockVariant2() => CreateChoiceLabelText();

    private static Control BuildTextBlockVariant3() => CreateChoiceLabelText();

    private static TextBlock CreateChoiceLabelText()
    {
        var text = new TextBlock
        {
            FontSize = 12d,
            [!TextBlock.TextProperty] = new Binding("Label")
        };
        // The observable follows the resource, so a theme change recolours the text without
        // rebuilding it.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextBrush"));
        return text;
    }
}
