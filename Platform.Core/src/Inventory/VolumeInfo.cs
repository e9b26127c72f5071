namespace Platform.Core.Inventory;

/// <summary>
/// A mounted logical volume.
/// </summary>
/// <param name="RootPath">Mount point, e.g. "C:\".</param>
/// <param name="Label">Volume label; may be empty.</param>
/// <param name="FileSystem">File system name, e.g. "NTFS".</param>
/// <param name="DriveType">Drive type name, e.g. "Fixed", "Removable", "Network".</param>
/// <param name="TotalBytes">Total capacity.</param>
/// <param name="FreeBytes">Free space.</param>
/// <param name="IsSystem">Whether this is the operating system volume.</param>
public sealed record VolumeInfo(
    string RootPath,
    string Label,
    string FileSystem,
    string DriveType,
    ulong TotalBytes,
    ulong FreeBytes,
    bool IsSystem)
{
    /// <summary>Bytes in use (Total - Free).</summary>
    public ulong UsedBytes => TotalBytes - FreeBytes;

    /// <summary>Fraction of capacity that is free.</summary>
    public double FreeFraction =>
        TotalBytes == 0 ? 0.0 : (double)FreeBytes / TotalBytes;
}
