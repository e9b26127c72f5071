namespace Platform.Core.Diagnostics;

/// <summary>
/// The ids of the fixes a finding can suggest. The app's action catalogue describes and runs each
/// one, so the values are fixed by it.
/// </summary>
public static class FixActionIds
{
    public const string OpenDiskIntelligence = "OPEN_DISK_INTELLIGENCE";
    public const string OpenSoftwareManager = "OPEN_SOFTWARE_MANAGER";
    public const string OpenWindowsSecurity = "OPEN_WINDOWS_SECURITY";
    public const string OpenWindowsUpdate = "OPEN_WINDOWS_UPDATE";
    public const string OpenDeviceManager = "OPEN_DEVICE_MANAGER";
    public const string ReviewEvents = "REVIEW_EVENTS";
    public const string BackupData = "BACKUP_DATA";
    public const string Restart = "RESTART";
}
