using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Platform.Core.Software;

/// <summary>
/// One uninstall command string from the registry, decoded for a direct process start, so that no shell ever
/// interprets what an installer recorded.
/// </summary>
public static partial class UninstallCommandParser
{
    /// <summary>
    /// Splits a recorded uninstall command into program and arguments. An msiexec command becomes "/x {ProductCode}";
    /// anything that needs a shell to mean what it says is reported as unparseable.
    /// </summary>
    public static UninstallCommand Parse(string? raw)
    {
        // A null input is recorded as "" so the raw field is never null.
        if (string.IsNullOrWhiteSpace(raw))
            return new UninstallCommand(UninstallKind.None, null, Array.Empty<string>(), null, raw ?? "");

        // Trimming only the working copy; the raw string is kept verbatim in every result.
        string s = raw.Trim();

        // Shell metacharacters outside a balanced quoted program: the command needs a shell to mean what it says.
        // `c:\installs\x.msi | calc.exe` would otherwise start calc.exe directly inside the admin uninstall path.
        if (HasUnquotedMeta(s))
            return new UninstallCommand(UninstallKind.Unparseable, null, Array.Empty<string>(), null, raw);

        string program;
        string rest;

        // A quoted program ends at the next quote, so spaces inside "C:\Program Files\x.exe" stay
        // in the program.
        if (s.StartsWith('"'))
        {
            int end = s.IndexOf('"', 1);
            // An unclosed quote has no defined end of program.
            if (end < 0)
                return new UninstallCommand(UninstallKind.Unparseable, null, Array.Empty<string>(), null, raw);
            program = s[1..end];
            rest = s[(end + 1)..];
        }
        else
        {
            // Unquoted path containing spaces is genuinely ambiguous: cut right after ".exe" when there is one,
            // otherwise at the first space, or treat the whole string as the program.
            // For example: msiexec.exe /i "{GUID}" cuts cleanly, and E:\Installer.exe has no arguments.
            int ws = s.IndexOf(' ');
            // Prefer cutting at a path boundary before whitespace when one exists with an extension.
            int exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // A batch or cmd file before the first space is the program, even when a later argument ends in ".exe".
            if (ws > 0 && (s[..ws].EndsWith(".bat", StringComparison.OrdinalIgnoreCase)
                           || s[..ws].EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)))
                exe = -1;
            if (exe >= 0)
            {
                program = s[..(exe + 4)];
                rest = s[(exe + 4)..];
            }
            else
            {
                // Without ".exe" and a space, "C:\tool\remove.bat" is kept whole as the program.
                program = ws < 0 ? s : s[..ws];
                rest = ws < 0 ? "" : s[ws..];
            }
        }

        // Expand %ENVVAR% after parsing, never before: a value like C:\Program Files (x86)\... must not be
        // re-tokenized, because % expansion commonly produces unquoted spaces that the quoting has already
        // accounted for. Only known variables expand, via the OS rules.
        if (program.Contains('%'))
            program = Environment.ExpandEnvironmentVariables(program);

        // Arguments are split from the unexpanded tail; only the program is ever expanded.
        var args = SplitArgs(rest);
        string name = Path.GetFileName(program);

        // Any msiexec command is rebuilt as "/x {GUID}", so a recorded "/i" never runs an install.
        if (name.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            // Pull the product GUID out of whatever arguments came with it, normalized to the
            // braces form the registry Uninstall keys actually use.
            var m = GuidInText().Match(rest);
            // msiexec with no product GUID has nothing to remove.
            if (!m.Success)
                return new UninstallCommand(UninstallKind.Unparseable, null, Array.Empty<string>(), null, raw);
            // Upper-cased to match the product codes stored by AppRecordParser.
            string guid = m.Value.ToUpperInvariant();
            // The program is always the bare "msiexec.exe", whatever path was recorded.
            return new UninstallCommand(UninstallKind.Msi, "msiexec.exe", new[] { "/x", guid }, guid, raw);
        }

        // Not a path at all (invalid characters, empty): refuse rather than handing the process a bad path.
        if (program.Length == 0 || program.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return new UninstallCommand(UninstallKind.Unparseable, null, Array.Empty<string>(), null, raw);

        // The program may still be relative or missing; existence is not checked here.
        return new UninstallCommand(UninstallKind.Executable, program, args, null, raw);
    }

    /// <summary>
    /// Newlines count because they would end one command and start another.
    /// </summary>
    private static readonly char[] ShellMeta = { '&', '|', '<', '>', '^', '`', '\n', '\r' };

    /// <summary>True when a shell metacharacter appears outside a balanced quoted region.</summary>
    private static bool HasUnquotedMeta(string s)
    {
        // Quotes toggle, so an odd count leaves the tail quoted and any metacharacter there is not
        // flagged.
        bool quoted = false;
        foreach (char c in s)
        {
            // Every quote character flips the state; there is no escaping.
            if (c == '"') quoted = !quoted;
            else if (!quoted && Array.IndexOf(ShellMeta, c) >= 0) return true;
        }
        return false;
    }

    [GeneratedRegex(@"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}")]
    private static partial Regex GuidInText();

    /// <summary>
    /// Quote-aware split for the tail of a command. Windows-style: a quote toggles grouping, and empty quoted
    /// tokens survive because "" is an argument some installers rely on. Exposed for tests.
    /// </summary>
    public static IReadOnlyList<string> SplitArgs(string s)
    {
        var result = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false, inToken = false;

        foreach (char c in s)
        {
            // A quote marks the token as started, which is why "" yields an empty argument.
            if (c == '"')
            {
                quoted = !quoted;
                inToken = true;
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (inToken)
                {
                    result.Add(cur.ToString());
                    cur.Clear();
                    inToken = false;
                }
            }
            else
            {
                // Quote characters themselves are never appended: "a"b becomes ab.
                cur.Append(c);
                inToken = true;
            }
        }
        // The last token has no trailing whitespace to flush it.
        if (inToken) result.Add(cur.ToString());
        return result;
    }
}
