namespace Platform.Windows
{
    /// <summary>Result of running an uninstaller.</summary>
    public sealed record UninstallOutcome(bool Started, int? ExitCode, bool VerifiedGone, bool RestartNeeded, string Message);
}
