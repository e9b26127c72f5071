using Platform.Core.Diagnostics;
using Platform.Core.Inventory;

namespace Platform.Security;

/// <summary>
/// Reconstructs which subject a finding is about from the check's own evidence.
/// </summary>
/// <remarks>
/// The evidence is the indicator; this maps it back to a collected subject. A finding that names no
/// subject links to nothing rather than to a guess, because a guessed file fed to a hash lookup
/// would report on the wrong file.
/// </remarks>
public static class FindingLinks
{
  /// <summary>
  /// Only these rules produce file links; any other rule links to no file.
  /// </summary>
  public static readonly IReadOnlySet<string> FileRules = new HashSet<string>
  {
    "THR-006", "THR-007", "THR-009", "THR-010"
  };

  /// <summary>
  /// Source and summary of each evidence item are joined into one text, so a path can match in
  /// either.
  /// </summary>
  private static string Text(Finding f) => string.Join('\n', f.Evidence.Select(e => e.Source + "\n" + e.Summary));

  /// <summary>
  /// True when a value longer than three characters appears in the text, ignoring case.
  /// </summary>
  private static bool Mentions(string text, string? value)
    => value is not null && value.Length > 3 && text.Contains(value, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Every file the finding names, deduplicated and in the order of the collected subjects.
  /// </summary>
  /// <remarks>
  /// A file only counts as named when its path appears in the evidence the check produced.
  /// </remarks>
  public static IReadOnlyList<string> FilesOf(Finding f, ThreatInputs i)
  {
    if (!FileRules.Contains(f.RuleId))
    {
      return Array.Empty<string>();
    }
    var text = Text(f);
    IEnumerable<string> candidates = f.RuleId switch
    {
      "THR-006" => i.Autostart.Value?.Where(s => s.Exists).Select(s => s.Path) ?? Array.Empty<string>(),
      "THR-007" => i.Running.Value?.Select(s => s.Path) ?? Array.Empty<string>(),
      "THR-009" => i.Tasks?.Value?.Where(t => t.Exists).Select(t => t.ActionPath) ?? Array.Empty<string>(),
      _ => i.Services?.Value?.Where(s => s.Exists).Select(s => s.BinaryPath) ?? Array.Empty<string>()
    };
    // A candidate counts only when its full path appears in the evidence text, ignoring case;
    // paths of three characters or fewer never match.
    return [.. candidates.Where(p => Mentions(text, p)).Distinct(StringComparer.OrdinalIgnoreCase)];
  }

  /// <summary>The autostart entries the evidence names, or nothing.</summary>
  /// <remarks>Names the location as well as the display name: a per-user and a machine-wide persistence
  /// point can share a name ("OneDrive", for instance), and a hash lookup must point at the one the
  /// finding actually named.</remarks>
  public static IReadOnlyList<AutostartSubject> AutostartsOf(Finding f, ThreatInputs i)
  {
    // A missing autostart collection yields no subjects rather than failing.
    if (f.RuleId != "THR-006" || i.Autostart.Value is not { } autostarts)
    {
      return Array.Empty<AutostartSubject>();
    }
    var text = Text(f);
    // The display name is a plain case-insensitive match with no length floor, unlike the path.
    return [.. autostarts.Where(s => s.Exists && Mentions(text, s.Path) && text.Contains(s.Name, StringComparison.OrdinalIgnoreCase))];
  }

  /// <summary>
  /// Every enabled task this finding names.
  /// </summary>
  /// <remarks>
  /// Names the task path as well as its program: a machine can hold two tasks that launch the
  /// same program, and only the one the evidence actually named belongs in the remediation set.
  /// </remarks>
  public static IReadOnlyList<ScheduledTaskSubject> TasksOf(Finding f, ThreatInputs i)
  {
    if (f.RuleId != "THR-009" || i.Tasks?.Value is not { } tasks)
    {
      return Array.Empty<ScheduledTaskSubject>();
    }
    var text = Text(f);
    // Only enabled tasks count, and both the task path and its program must appear in the
    // evidence.
    return [.. tasks.Where(t => t.Enabled && Mentions(text, t.TaskPath) && Mentions(text, t.ActionPath))
      .GroupBy(t => t.TaskPath, StringComparer.OrdinalIgnoreCase)
      .Select(g => g.First())];
  }
}
