using System.Management;
using System.Runtime.InteropServices;

namespace Platform.Windows;

/// <summary>
/// The one WMI query helper the collectors share. A query that fails is recorded in the
/// caller's gap list, never thrown, so one missing provider does not sink a whole report.
/// </summary>
public static class Wmi
{
    /// <summary>Runs <paramref name="wql"/> in <paramref name="scope"/> and hands each row to
    /// <paramref name="row"/>; a failure is appended to <paramref name="gaps"/> as
    /// "scope: message".</summary>
    public static void Each(string scope, string wql, Action<ManagementBaseObject> row, List<string> gaps)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql));
            using var results = searcher.Get();
            foreach (ManagementBaseObject o in results)
            {
                using (o)
                {
                    row(o);
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            gaps.Add($"{scope}: {ex.Message}");
        }
    }

    /// <returns>The property as text, or null when the class has no such property or it is null.</returns>
    public static string? Str(ManagementBaseObject o, string name) => Value(o, name)?.ToString();

    /// <returns>The property as an unsigned number, or 0 when it is absent, null or not a number.</returns>
    public static ulong U64(ManagementBaseObject o, string name)
    {
        try
        {
            return Value(o, name) is { } v ? Convert.ToUInt64(v) : 0;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return 0;
        }
    }

    private static object? Value(ManagementBaseObject o, string name)
    {
        try
        {
            return o[name];
        }
        catch (ManagementException)
        {
            // "Not found": the provider's class has no property of this name on this Windows.
            return null;
        }
    }
}
