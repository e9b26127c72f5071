using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Platform.Core.Inventory;
using Platform.Windows;

namespace Platform.App.ViewModels;

public sealed class ProcessRow : ObservableObject
{
    public ProcessRow(int pid, string name, DateTime? start)
    {
        Pid = pid; Name = name; StartTime = start;
    }

    public int Pid { get; }
    public string Name { get; }
    public DateTime? StartTime { get; }
    public double Cpu { get; private set; }
    public long Memory { get; private set; }
    public double Disk { get; private set; }
    public double Gpu { get; private set; }
    public int Threads { get; private set; }
    public string? Title { get; private set; }
    public string? Path { get; private set; }
    public bool HasWindow { get; private set; }
    public bool AccessDenied { get; private set; }
    public int Session { get; private set; }
    /// <summary>
    /// Windowless processes in session 0 count as service hosts; windowless ones in user sessions
    /// count as background.
    /// </summary>
    public string Kind => !HasWindow ? (Session == 0 ? "Service host" : "Background") : "App";

    /// <summary>Whether this row is currently realised in the virtualised view.</summary>
    public bool IsRealized { get; set; }

    public void Update(ProcessSample p, bool notify)
    {
        // Values are rounded before comparison so small jitter does not raise change
        // notifications.
        Set(nameof(Cpu), Math.Round(p.CpuPercent, 1), Cpu, v => Cpu = v, notify);
        Set(nameof(Memory), Coarse(p.PrivateBytes > 0 ? p.PrivateBytes : p.WorkingSetBytes), Memory, v => Memory = v, notify);
        Set(nameof(Disk), (double)Coarse((long)(p.IoReadBytesPerSec + p.IoWriteBytesPerSec)), Disk, v => Disk = v, notify);
        Set(nameof(Gpu), Math.Round(p.GpuPercent, 1), Gpu, v => Gpu = v, notify);
        Set(nameof(Threads), p.Threads, Threads, v => Threads = v, notify);
        Set(nameof(Title), p.WindowTitle, Title, v => Title = v, notify);
        Set(nameof(Path), p.Path, Path, v => Path = v, notify);
        // Kind is computed, so its old value is captured before the fields it depends on change.
        var kind = Kind;
        HasWindow = p.HasWindow; AccessDenied = p.AccessDenied; Session = p.SessionId;
        // The fields themselves raise no notification; only a change in the derived Kind is
        // announced.
        if (notify && Kind != kind) OnPropertyChanged(nameof(Kind));
    }

    /// <summary>Rounds a byte count to a twentieth of its largest binary unit, so change tracking
    /// ignores churn in low-order digits. Values below 1 KB are kept exactly.</summary>
    internal static long Coarse(long bytes)
    {
        if (bytes < 1024)
        {
            return bytes;
        }
        long unit = 1024;
        // Picks the largest power of 1024 the value reaches: 5,000,000 bytes gives unit 1,048,576.
        while (bytes / unit >= 1024)
        {
            unit *= 1024;
        }
        var step = unit / 20;
        // Rounds to the nearest step, half up: with step 52,428, 5,000,000 becomes 5,032,896.
        return (bytes + step / 2) / step * step;
    }

    private void Set<T>(string name, T value, T current, Action<T> store, bool notify)
    {
        // Unchanged values skip the store and the notification, which keeps redraws limited to
        // real changes.
        if (EqualityComparer<T>.Default.Equals(value, current)) return;
        store(value);
        if (notify) OnPropertyChanged(name);
    }

    /// <summary>Invalidate every bound property (used on virtualisation realise, when a row's DataContext is reused
    /// but we can't tell which changed).</summary>
    public void NotifyChanged() => OnPropertyChanged(string.Empty);
}
