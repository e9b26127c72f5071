using System.Runtime.InteropServices;

namespace Platform.Windows;

/// <summary>A power scheme by the name Control Panel shows.</summary>
public sealed record PowerPlan(string Name);

/// <summary>The active power scheme through powrprof.</summary>
public static class PowerPlans
{
    /// <returns>The active scheme, or null when it cannot be read.</returns>
    public static PowerPlan? Active()
    {
        if (PowerGetActiveScheme(IntPtr.Zero, out var pointer) != 0 || pointer == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var id = Marshal.PtrToStructure<Guid>(pointer);
            // The first call learns the size in bytes of the name, the second fills it.
            uint size = 0;
            if (PowerReadFriendlyName(IntPtr.Zero, ref id, IntPtr.Zero, IntPtr.Zero, null, ref size) != 0 || size == 0)
            {
                return new PowerPlan(id.ToString());
            }
            var buffer = new byte[size];
            return PowerReadFriendlyName(IntPtr.Zero, ref id, IntPtr.Zero, IntPtr.Zero, buffer, ref size) == 0
                ? new PowerPlan(System.Text.Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0'))
                : new PowerPlan(id.ToString());
        }
        finally
        {
            LocalFree(pointer);
        }
    }

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr rootPowerKey, out IntPtr activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadFriendlyName(IntPtr rootPowerKey, ref Guid schemeGuid, IntPtr subGroupGuid,
        IntPtr powerSettingGuid, byte[]? buffer, ref uint bufferSize);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
