/*
 * Lists the service subkeys under SYSTEM\CurrentControlSet\Services in the local machine hive.
 * Only services with a string ImagePath are kept. The start mode becomes a readable label, and the
 * display name falls back to the key name. Security, access and IO failures on one service skip
 * only that service. Security or access failures on the root key end the scan with whatever was
 * collected.
 */
namespace Platform.Windows.Uninstaller;

using System;
using System.Collections.Generic;
using System.Security;
using Microsoft.Win32;

public sealed record ServiceEntry(string Name, string Display, string ImagePath, string StartMode, int Type);

public static class ServiceRegistry
{
    public static IReadOnlyList<ServiceEntry> Read()
    {
        List<ServiceEntry> result = [];
        try
        {
            using RegistryKey? services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            if (services == null)
            {
                return result;
            }

            foreach (string name in services.GetSubKeyNames())
            {
                try
                {
                    using RegistryKey? key = services.OpenSubKey(name);
                    string? imagePath = key?.GetValue("ImagePath") as string;
                    if (imagePath == null)
                    {
                        continue;
                    }

                    // The `key!` is valid because a non-null imagePath implies the key opened.
                    // Start 2 gives "Automatic", an unknown value such as 7 gives "7", and a
                    // missing or non-DWORD value gives "?".
                    string startText = key!.GetValue("Start") is int start
                        ? start switch { 0 => "Boot", 1 => "System", 2 => "Automatic", 3 => "Manual", 4 => "Disabled", _ => start.ToString() }
                        : "?";

                    string display = key.GetValue("DisplayName") as string ?? name;
                    // Names beginning with '@' are indirect resource references. They are not
                    // resolved, so the key name is shown instead.
                    if (display.StartsWith('@'))
                    {
                        display = name;
                    }

                    // A missing or non-DWORD Type is recorded as 0.
                    result.Add(new ServiceEntry(name, display, imagePath, startText, key.GetValue("Type") is int type ? type : 0));
                }
                catch (Exception ex) when (ex is SecurityException or System.UnauthorizedAccessException or System.IO.IOException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is SecurityException or System.UnauthorizedAccessException)
        {
        }

        return result;
    }
}
