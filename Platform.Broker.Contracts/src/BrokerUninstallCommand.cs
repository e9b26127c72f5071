/*
 * Parses an uninstall command string read from the registry into an absolute .exe path and an
 * argument list, or returns the reason it is refused. Resolve expands environment variables and
 * rejects shell operators outside quotes. It then splits off the program, either the quoted part
 * or everything up to the first .exe, and normalizes it. The program must lie under one of the
 * caller's allowed roots and exist according to the caller's fileExists callback. On success Error
 * is null; on every refusal Program is null and Args is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Platform.Broker.Contracts;

/// <summary>
/// Turns a registered uninstall command string into a program path and an argv.
/// </summary>
public static class BrokerUninstallCommand
{
    private static readonly char[] ShellMeta = { '&', '|', '<', '>', '^', '`', '\n', '\r' };

    public static (string? Program, IReadOnlyList<string> Args, string? Error) Resolve(
        string? raw, IReadOnlyList<string> allowedRoots, Func<string, bool> fileExists)
    {
        if (string.IsNullOrWhiteSpace(raw)) return (null, Array.Empty<string>(), "The registry holds no uninstall command.");

        // A command that relies on shell operators outside quotes is not run by the helper.
        var expanded = Environment.ExpandEnvironmentVariables(raw.Trim());
        var inQuotes = false;
        foreach (var ch in expanded)
        {
            // Each quote flips the state, so a metacharacter inside a quoted path or argument
            // passes, and after an unbalanced quote the rest of the string counts as quoted.
            if (ch == '"') { inQuotes = !inQuotes; continue; }
            if (!inQuotes && Array.IndexOf(ShellMeta, ch) >= 0)
                return (null, Array.Empty<string>(), "The uninstall command contains shell characters, so it is not run.");
        }

        string program;
        string rest;
        if (expanded.StartsWith('"'))
        {
            var close = expanded.IndexOf('"', 1);
            if (close < 0) return (null, Array.Empty<string>(), "The uninstall command is not valid.");
            program = expanded.Substring(1, close - 1);
            rest = expanded.Substring(close + 1);
        }
        else
        {
            // An unquoted command is "program.exe" followed by arguments; the first .exe
            // ends the program.
            var exe = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe < 0) return (null, Array.Empty<string>(), "Only .exe uninstallers are run.");
            program = expanded.Substring(0, exe + 4);
            rest = expanded.Substring(exe + 4);
        }

        if (!program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !Path.IsPathRooted(program))
            return (null, Array.Empty<string>(), "Only a full path to an .exe is run.");

        string full;
        try { full = Path.GetFullPath(program); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return (null, Array.Empty<string>(), "The uninstall program path is not valid."); }

        if (Path.GetFileName(full).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
            return (null, Array.Empty<string>(), "This is a Windows Installer product: use the product-code operation.");

        if (!allowedRoots.Any(r => full.StartsWith(Path.GetFullPath(r).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
            return (null, Array.Empty<string>(), "The uninstall program is outside Program Files, Package Cache and System32, so the helper does not run it.");

        if (!fileExists(full))
            return (null, Array.Empty<string>(), "The uninstall program is missing: " + full);

        // Quote-aware split of the argument tail the vendor registered.
        var args = new List<string>();
        var current = new System.Text.StringBuilder();
        var quoted = false;
        var started = false;
        foreach (var ch in rest)
        {
            // Quotes group words and are dropped; started is set so that "" still yields an empty
            // argument. Example: the rest /S "/D=C:\A B" gives the arguments /S and /D=C:\A B.
            if (ch == '"') { quoted = !quoted; started = true; continue; }
            if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (started) { args.Add(current.ToString()); current.Clear(); started = false; }
                continue;
            }
            current.Append(ch);
            started = true;
        }
        if (started) args.Add(current.ToString());

        return (full, args, null);
    }
}
