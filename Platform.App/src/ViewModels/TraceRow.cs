/*
 * Turns a footprint snapshot into display text; When uses the current culture's short date and
 * time pattern.
 */
using Platform.Core.Software.Uninstaller;

namespace Platform.App.ViewModels;

public sealed record TraceRow(FootprintSnapshot Snapshot)
{
    public string Name => Snapshot.AppName;
    public string When => Snapshot.At.LocalDateTime.ToString("g");
    public string Summary => InstallTrace.Describe(Snapshot);
}
