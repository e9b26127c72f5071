/*
 * Backs a dashboard tile with display text and the last 60 numeric samples. Each Push adds to the
 * ring buffer and publishes a new array snapshot as History2.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Platform.Core.Monitoring;

namespace Platform.App.ViewModels;

/// <summary>Dashboard resource tile with rolling history for the sparkline.</summary>
public sealed partial class Tile : ObservableObject
{
    private readonly RingBuffer _history;

    [ObservableProperty] private string _value;
    [ObservableProperty] private string _detail;
    [ObservableProperty] private IReadOnlyList<double> _history2;

    public Tile(string name, double max)
    {
        _history = new RingBuffer(60);
        Name = name;
        Maximum = max;
        _value = "–";
        _detail = string.Empty;
        _history2 = [];
    }

    public string Name { get; }
    public double Maximum { get; }

    public void Push(double v, string value, string detail)
    {
        _history.Add(v);
        // A fresh array differs by reference from the previous one, so the bound sparkline always
        // gets a change notification.
        History2 = _history.ToArray();
        Value = value;
        Detail = detail;
    }
}
