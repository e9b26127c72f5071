using System;
using Microsoft.Win32;

namespace Platform.Security;

/// <summary>Microsoft's own registry layout for the proxy: ProxyEnable and ProxyServer for a proxy,
/// AutoConfigURL for a PAC script. These values are for the current user.</summary>
public sealed class SystemProxyStore : IProxyStore
{
    /// <summary>
    /// The same subkey is read and written; Write creates it when it is missing, Read treats a
    /// missing key as all three values absent.
    /// </summary>
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    public ProxyValues Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Key);
        // A ProxyEnable stored as anything but a DWORD reads as null, the same as a missing value.
        int? enable = key?.GetValue("ProxyEnable") is int e ? e : null;
        return new(enable, key?.GetValue("ProxyServer") as string, key?.GetValue("AutoConfigURL") as string);
    }

    public void Write(ProxyValues v)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Key, writable: true)!;
        // A null field deletes its value instead of writing an empty one, so writing back what
        // Read returned leaves absent values absent.
        if (v.ProxyEnable is int enable) key.SetValue("ProxyEnable", enable, RegistryValueKind.DWord);
        else key.DeleteValue("ProxyEnable", throwOnMissingValue: false);
        if (v.ProxyServer is string server) key.SetValue("ProxyServer", server, RegistryValueKind.String);
        else key.DeleteValue("ProxyServer", throwOnMissingValue: false);
        if (v.AutoConfigUrl is string url) key.SetValue("AutoConfigURL", url, RegistryValueKind.String);
        else key.DeleteValue("AutoConfigURL", throwOnMissingValue: false);
    }
}
