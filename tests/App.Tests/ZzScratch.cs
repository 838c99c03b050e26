using App.Models;
using App.Services;
using App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace App.Tests;

class ScratchSink : ILogSink
{
    public static readonly List<string> Lines = new();
    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning;
    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Add(level, area, source, messageTemplate, []);
    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) => Add(level, area, source, messageTemplate, propertyValues);
    static void Add(LogEventLevel level, string area, object? source, string t, object?[] p)
    {
        var s = t;
        foreach (var v in p) { var i = s.IndexOf('{'); var j = s.IndexOf('}', i + 1); if (i < 0 || j < 0) break; s = s[..i] + v + s[(j + 1)..]; }
        lock (Lines) Lines.Add($"[{level}/{area}] {source?.GetType().Name}: {s}");
    }
}

public class ZzScratch
{
    static async Task Pump(int ms)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
    }

    [AvaloniaFact]
    public async Task RenderAllDevicePages()
    {
        await Backend.SignedIn();
        Logger.Sink = new ScratchSink();
        var list = new DevicesViewModel();
        await list.LoadAsync();
        await Pump(1500);
        var w = new Window { Width = 1280, Height = 800 };
        var host = new ContentControl();
        w.Content = host;
        w.Show();
        host.Content = list;
        await Pump(500);
        Dump("DevicesView");
        foreach (var node in list.FilteredDeviceNodes.ToList())
        {
            var vm = new DeviceDetailViewModel(node.Device, [.. list.Stores.Where(s => s.Id != "")], new(), null);
            host.Content = vm;
            await Pump(800);
            var tabs = w.GetVisualDescendants().OfType<TabControl>().FirstOrDefault();
            if (tabs != null)
                for (int i = 0; i < tabs.ItemCount; i++)
                {
                    if (tabs.ContainerFromIndex(i) is TabItem { IsVisible: true } ti)
                    {
                        tabs.SelectedIndex = i; await Pump(1500);
                        Dump($"{node.DeviceName} ({node.Device.DeviceType}) tab {ti.Header}");
                    }
                }
        }
        File.WriteAllLines("/tmp/devscratch/bindings.txt", All);
    }
    static readonly List<string> All = new();
    static void Dump(string what)
    {
        lock (ScratchSink.Lines) { All.Add("=== " + what); All.AddRange(ScratchSink.Lines.Distinct()); ScratchSink.Lines.Clear(); }
    }
}
