/*
 * Declares an update history entry with its time, title, result and HResult.
 */
namespace Platform.Windows;

using System.Net.Http.Json;
using System.Text.Json;

public sealed record UpdateHistoryItem(DateTimeOffset At, string Title, string Result, string HResult);
