/*
 * Collects autostart commands from the Run and RunOnce keys of the current user hive and of both
 * the 64-bit and 32-bit views of the local machine hive. Each string value becomes one record.
 * Missing keys, and security, access or IO failures, are skipped for that hive and subkey pair
 * only, so the remaining pairs still load.
 */
namespace Platform.Windows.Uninstaller;

using System;
using System.Collections.Generic;
using System.Security;
using Microsoft.Win32;

public sealed record RunEntry(string Id, string Name, string Command);

public static class RunEntries
{
    public static IReadOnlyList<RunEntry> Read()
    {
        List<RunEntry> result = [];
        (RegistryHive Hive, RegistryView View, string HiveLabel)[] hives =
        [
            (RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU"),
            (RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM"),
            (RegistryHive.LocalMachine, RegistryView.Registry32, @"HKLM\WOW6432Node")
        ];

        foreach ((RegistryHive hive, RegistryView view, string hiveLabel) in hives)
        {
            foreach (string sub in new[] { "Run", "RunOnce" })
            {
                try
                {
                    using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using RegistryKey? runKey = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\" + sub);
                    if (runKey == null)
                    {
                        continue;
                    }

                    foreach (string name in runKey.GetValueNames())
                    {
                        // Values that are not strings, such as binary or DWORD data, are not
                        // commands and are dropped.
                        if (runKey.GetValue(name) is not string command)
                        {
                            continue;
                        }

                        // The Id keeps a literal "..." in place of the key path, for example
                        // "HKCU\...\RunOnce\Updater".
                        result.Add(new RunEntry($"{hiveLabel}\\...\\{sub}\\{name}", name, command));
                    }
                }
                catch (Exception ex) when (ex is SecurityException or System.UnauthorizedAccessException or System.IO.IOException)
                {
                }
            }
        }

        return result;
    }
}
