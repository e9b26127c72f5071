using System.Runtime.InteropServices;

namespace Platform.Windows.Uninstaller;

/// <summary>
/// Resolves a known-folder GUID to its path through the shell, caching each
/// answer (including "not found").
/// </summary>
public static class KnownFolders
{
    /// <summary>
    /// Shared cache guarded by its own lock. The shell call is made while the lock is held, so
    /// concurrent lookups wait on each other.
    /// </summary>
    private static readonly Dictionary<Guid, string?> Cache = new();

    [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags,
        nint token, out nint path);

    public static string? Path(Guid id)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(id, out var cached)) return cached;
            string? path = null;
            // No flags: a lookup never creates the folder. A nonzero HRESULT caches null for that
            // GUID, so it is never queried again during the process.
            if (SHGetKnownFolderPath(id, 0u, IntPtr.Zero, out var buffer) == 0)
            {
                path = Marshal.PtrToStringUni(buffer);
                Marshal.FreeCoTaskMem(buffer);
            }
            else if (buffer != IntPtr.Zero)
            {
                // The buffer is freed on failure too, whenever the call set it.
                Marshal.FreeCoTaskMem(buffer);
            }
            return Cache[id] = path;
        }
    }
}
