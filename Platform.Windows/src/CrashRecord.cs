using System.Diagnostics.Eventing.Reader;
using Platform.Core.Diagnostics;

namespace Platform.Windows;

/// <summary>
/// One application crash, with the time, application, version, module, exception code and path.
/// </summary>
public sealed record CrashRecord(
    DateTimeOffset At,
    string Application,
    string AppVersion,
    string Module,
    string ExceptionCode,
    string AppPath);
