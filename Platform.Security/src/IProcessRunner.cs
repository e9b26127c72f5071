/*
 * Runs an executable with an argument list, a timeout and cancellation, returning asynchronously.
 */
namespace Platform.Security;

public interface IProcessRunner
{
    Task<ProcessRunResult> RunAsync(string exe, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct);
}
