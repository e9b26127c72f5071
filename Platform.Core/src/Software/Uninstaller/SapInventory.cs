/*
 * Immutable positional records that hold inventory rows as plain values with no logic of their
 * own; each compares by value, so two rows with equal fields count as equal.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Platform.Core.Software.Uninstaller;

public sealed record SapMsi(string Name, string Version, string Installed, string ProductCode,
    bool Hidden, bool CachedMsiPresent,
    bool InstallLocationMissing);

public sealed record SapArp(string Name, string Key, bool Hidden, bool WindowsInstaller,
    bool UninstallerMissing);

public sealed record SapService(string Name, string Display, string State, string StartMode,
    string Account, bool BinaryMissing, string Path);

/// <summary>
/// SubFolders is typed as a string, unlike the integer Files count.
/// </summary>
public sealed record SapFolder(string Path, int Files, double SizeMb, string SubFolders);

public sealed record SapPort(int Port, int Pid, string Process, string Service);

public sealed record SapDll(string Dll, string Version);

public sealed record SapDbFile(string File, double Mb);
