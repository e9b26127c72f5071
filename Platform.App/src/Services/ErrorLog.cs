using System.IO;
using Platform.Core.Diagnostics;

namespace Platform.App.Services;

/// <summary>
/// The app's own error log. A tool that fails must leave evidence - "nothing happened" is
/// the worst possible answer from something this trusted. Rotated daily, capped, local.
/// </summary>
public static class ErrorLog
{
    private static readonly object Gate = new();

    public static string Folder => Path.Combine(AppInfo.DataDirectory, "logs");

    public static string Write(string source, Exception e)
    {
        // The entry is built before the lock, so formatting the exception never holds the gate.
        var entry =
            $"{DateTimeOffset.Now:O}  [{source}]  {AppInfo.ProductName} {AppInfo.Version}"
            + Environment.NewLine + e + Environment.NewLine + Environment.NewLine;
        try
        {
            // The lock keeps concurrent writers in this process from interleaving entries or
            // racing the cleanup.
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                var path = Path.Combine(Folder, $"errors-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(path, entry);
                // Any log untouched for 14 days is deleted, including today's files only if
                // something else set their time back.
                // A log that cannot be deleted now (locked, read-only) is left for a later cleanup.
                foreach (var old in Directory.EnumerateFiles(Folder, "errors-*.log"))
                    if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-14))
                        try { File.Delete(old); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                return path;
            }
        }
        catch (Exception)
        {
            // Logging must never throw from an error handler, so an empty path means the entry was
            // not written.
            return "";
        }
    }
}
