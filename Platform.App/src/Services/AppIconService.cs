using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Platform.Core.Software;

namespace Platform.App.Services;

// Real app icons for the uninstall list, so rows can be told apart. The icon is pulled via shell32 and cached.
//
// Resolution order:
// 1. The uninstall entry's own DisplayIcon — the vendor's icon, normally an .exe with an icon index.
// 2. The executable inside InstallLocation.
// 3. Nothing found — `null`, and the row keeps its neutral glyph.
public static class AppIconService
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, IntPtr[]? large, IntPtr[]? small, uint count);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr h);

    // App.Key is not unique and DisplayIcon can repeat across versions, so the cache key folds in
    // both — otherwise a stale or shared icon can be served for the wrong program.
    private static readonly ConcurrentDictionary<string, BitmapSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static BitmapSource? For(InstalledApp app)
        => Cache.GetOrAdd(app.Key + "|" + app.DisplayIcon, _ => Resolve(app));

    private static BitmapSource? Resolve(InstalledApp app)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(app.DisplayIcon))
            {
                // "C:\\...\\app.exe,0" — split off the icon index, then strip the quotes. The path and the
                // index have to be trimmed as a unit: a quoted "path,idx" leaves `..,idx" `, the quote fails
                // IsPathRooted, and we silently fall back to the install-directory guess.
                var spec = Environment.ExpandEnvironmentVariables(app.DisplayIcon.Trim()).Trim();
                var index = 0;
                var comma = spec.LastIndexOf(',');
                // comma > 0 skips a leading comma; a tail that isn't an integer stays part of the
                // path, so "a,b.exe" keeps its name.
                if (comma > 0 && int.TryParse(spec[(comma + 1)..].Trim(), out var parsed))
                {
                    index = parsed;
                    spec = spec[..comma];
                }
                // Quotes are stripped only after the index is split off, because a quoted "path",0
                // ends in the index rather than in a quote.
                spec = spec.Trim().Trim('"');

                // Filter out invalid path characters before File.Exists reaches the Win32 layer — InstalledApp
                // fields come from vendor installers and file paths are untrusted.
                if (System.IO.Path.IsPathRooted(spec)
                    && spec.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0
                    && File.Exists(spec)
                    && Extract(spec, index) is { } fromDisplayIcon)
                {
                    return fromDisplayIcon;
                }
            }

            if (!string.IsNullOrWhiteSpace(app.InstallLocation)
                && app.InstallLocation.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0
                && Directory.Exists(app.InstallLocation.Trim('"')))
            {
                // First .exe that isn't the vendor's uninstaller.
                var exe = ((Directory.GetFiles(app.InstallLocation.Trim('"'), "*.exe", System.IO.SearchOption.TopDirectoryOnly) ?? System.Array.Empty<string>()).Where(
                    e => !Path.GetFileName(e).StartsWith("unins", StringComparison.OrdinalIgnoreCase)
                      && !Path.GetFileName(e).Contains("uninst", StringComparison.OrdinalIgnoreCase))).Take(2);
                // At most two candidates are tried, so a folder full of executables costs no more
                // than two extractions.
                foreach (var e in exe)
                {
                    if (Extract(e, 0) is { } bmp)
                    {
                        return bmp;
                    }
                }
            }
        }
        catch
        {
            // An icon is decoration; never let it take the results list down.
        }
        return null;
    }

    private static BitmapSource? Extract(string path, int index)
    {
        var large = new IntPtr[1];
        // Only the large icon is requested; a zero count or a null handle both mean no icon.
        if (ExtractIconEx(path, index, large, null, 1) < 1 || large[0] == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // CreateBitmapSourceFromHIcon copies the icon out, so the handle can be destroyed at once.
            var source = Imaging.CreateBitmapSourceFromHIcon(large[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();   // cross-thread safe despite arriving on the background discovery thread
            return source;
        }
        finally
        {
            // Runs even when the bitmap conversion throws, so the icon handle is always released.
            DestroyIcon(large[0]);
        }
    }
}
