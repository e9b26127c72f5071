using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

using Platform.Broker.Contracts;

namespace Platform.Windows;

/// <summary>
/// The app's side of the conversation with <c>WindowsPlatform.Broker</c>.
///
/// Three decisions live here:
///
/// - The helper is started elevated (the manifest makes the app `asInvoker`; only the
///   helper asks for administrator).
/// - The OS is asked — by the kernel, not the helper — which process serves the pipe, and
///   the open pipe must answer to the child this just started. A different program holding
///   the name causes an error, not a request.
/// - The helper must be started from a folder nobody else can write to.
///
/// A single channel, used under one lock.
/// </summary>
public sealed class BrokerClient : IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private Process? _helper;

    /// <summary>True when nothing blocks the administrator features.</summary>
    public static bool Available => BlockedReason is null;

    public static string HelperPath => Path.Combine(AppContext.BaseDirectory, "WindowsPlatform.Broker.exe");

    /// <summary>Why administrator features are off, in one sentence — or null if they are available.</summary>
    public static string? BlockedReason
    {
        get
        {
            if (!File.Exists(HelperPath))
                return "The administrator helper is missing from the install folder.";
            var unsafeVars = BrokerSafety.UnsafeEnvironment(Environment.GetEnvironmentVariables());
            if (unsafeVars.Count > 0)
                return "Administrator features are off: " + string.Join(", ", unsafeVars) +
                    " is set in your environment. It makes .NET programs load extra code, which the " +
                    "elevated helper would inherit. Remove it (System Properties > Environment " +
                    "Variables), sign out and in again.";
            // Placed last so the cheap checks answer first and the ACL scan runs at most once.
            return LocationCheck.Value;
        }
    }

    // Done once, and the answer cannot change while this process runs, so an operation is
    // not handed a permissions scan each time it is refused straight away.
    private static readonly Lazy<string?> LocationCheck =
        new(() => BrokerTrust.LocationProblem(AppContext.BaseDirectory, HelperPath));

    /// <summary>
    /// Asks the kernel for the process id of the pipe's server end, so the answer does not depend
    /// on anything the server says about itself. On failure it returns false and the id is not
    /// meaningful.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(nint pipe, out int serverPid);

    /// <summary>Run one request in the elevated helper under the current session.</summary>
    public async Task<BrokerResponse> SendAsync(BrokerRequest request, CancellationToken ct)
    {
        var problem = BrokerValidation.Validate(request);
        if (problem is not null)
            return new BrokerResponse(false, -1, "", problem, 0d);

        // One request at a time, end to end: the pipe carries one line out and one reply
        // back, and a second request reading the reply to the first's is a worse failure
        // than making callers wait.
        await _gate.WaitAsync(ct);
        try
        {
            // A pipe that reports disconnected gets a new helper; one that still reports connected
            // but is dead is found when the read below returns null.
            if (_pipe is not { IsConnected: true })
                await StartAsync(ct);

            await _writer!.WriteLineAsync(BrokerWire.Write(request).AsMemory(), ct);
            var line = await _reader!.ReadLineAsync(ct);
            if (line is null)
            {
                // The helper went away mid-request. The next one starts a fresh helper.
                Reset();
                return new BrokerResponse(false, -1, "", "The administrator helper closed unexpectedly.", 0d);
            }
            return BrokerWire.Read<BrokerResponse>(line)
                ?? new BrokerResponse(false, -1, "", "Unreadable reply from the helper.", 0d);
        }
        catch (OperationCanceledException)
        {
            // The caller gave up mid-request, or the helper never answered. The channel's
            // position is unknown either way, so the next request gets a fresh helper.
            Reset();
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// True once the helper has stopped. A helper that outlives its app keeps serving
    /// administrator operations, so callers that are about to delete this
    /// install (an upgrade) ask for this rather than guessing.
    /// </summary>
    public async Task<bool> ConfirmStoppedAsync(TimeSpan timeout)
    {
        var helper = _helper;
        if (helper is null)
            return true;
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            await helper.WaitForExitAsync(cts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Timeout does not prove the helper is still running; HasExited gives the final answer
            // after the wait.
            return helper.HasExited;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    private async Task StartAsync(CancellationToken ct)
    {
        // Drops any half-dead channel first, so a failure below leaves _pipe null and the next
        // SendAsync retries the start instead of writing to a stale stream.
        Reset();
        // Rechecked on each start, not only at feature discovery, because the environment
        // variables are read fresh each time; the location answer is cached.
        if (BlockedReason is { } blocked)
            throw new InvalidOperationException(blocked);

        // A fresh helper while the previous one is still stopping would have two of them
        // serving this account at once, and each needs the whole pipe.
        if (_helper is { HasExited: false })
            throw new InvalidOperationException(
                "The previous administrator helper is still stopping. Wait a moment, then try again.");
        // Disposing only releases this app's handle to an exited helper; it does not stop a
        // process.
        _helper?.Dispose();
        _helper = null;

        // The name carries a random suffix, but the name is public: another process in the
        // same user can create the same name first. The server check below is what makes
        // that safe.
        var pipeName = $"wip-broker-{Guid.NewGuid():N}";

        var psi = new ProcessStartInfo(HelperPath)
        {
            // `runas` requests elevation.
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        psi.ArgumentList.Add("--pipe");
        psi.ArgumentList.Add(pipeName);
        psi.ArgumentList.Add("--client");
        // Tells the helper which process and which account it serves; the helper is started
        // elevated, so it cannot learn this account from its own token.
        psi.ArgumentList.Add(Environment.ProcessId.ToString());
        psi.ArgumentList.Add("--user");
        psi.ArgumentList.Add(WindowsIdentity.GetCurrent().User!.Value);

        try
        {
            // With UseShellExecute, Start can return null when no new process is created; the
            // check after it covers that.
            _helper = Process.Start(psi);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The user declined the prompt. Not a failure, and nothing was run.
            throw new OperationCanceledException("You declined the administrator prompt, so nothing was run.");
        }
        if (_helper is null)
            throw new InvalidOperationException("The administrator helper did not start.");

        var pipe = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        // The helper shows an elevation prompt before it can connect, and the user may
        // take a while to answer it. Waiting for them to answer is fine; waiting forever
        // is not. A minute is long enough for the prompt and short enough that a helper
        // that never comes up does not leave the app making requests that can never be
        // answered.
        const int ConnectTimeoutSeconds = 60;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(ConnectTimeoutSeconds));

        // Throws OperationCanceledException after the timeout; SendAsync then calls Reset, and the
        // pipe created here is left for the finalizer since it was not yet stored in _pipe.
        await pipe.ConnectAsync(timeout.Token);

        // Another listener using this name could answer instead of the helper. Nothing has
        // been sent yet, so only an answer from the process just started is accepted.
        if (!ServerIs(pipe, _helper.Id))
        {
            pipe.Dispose();
            throw new InvalidOperationException(
                "The administrator helper's channel was answered by a different program, so " +
                "nothing was sent. Restart the app and try again.");
        }

        // Stored only after the server check passes, so SendAsync never writes to an unverified
        // pipe.
        _pipe = pipe;
        // No byte order mark, so the first line on the wire starts with the message itself.
        _reader = new StreamReader(pipe, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // AutoFlush makes each WriteLineAsync reach the helper before ReadLineAsync waits for its
        // reply; without it the two sides would wait on each other.
        _writer = new StreamWriter(pipe, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        {
            AutoFlush = true,
        };
    }

    /// <summary>
    /// The question behind <see cref="StartAsync"/>'s server check. It is its own method
    /// so that it can be tested against a pipe that is not elevated.
    /// </summary>
    internal static bool ServerIs(PipeStream pipe, int expectedPid) =>
        GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var serverPid)
        && serverPid == expectedPid;

    private void Reset()
    {
        // Reader and writer both wrap the pipe, so only the pipe is disposed: disposing the writer
        // would flush into a closed pipe and throw. Every field is nulled, so calling Reset twice
        // is harmless.
        _pipe?.Dispose();
        _reader = null;
        _writer = null;
        _pipe = null;
    }

    public void Dispose()
    {
        Reset();
        // The helper exits when its channel closes.
        _helper?.Dispose();
        // The semaphore is disposed last; a SendAsync still waiting on it then fails instead of
        // using a closed channel.
        _gate.Dispose();
    }
}

/// <summary>
/// Whether a folder that contains something elevated is somewhere only an administrator
/// could have put it.
///
/// The test has to be the ACL, not a comparison with fixed folders. A name test
/// ("no user part in the path") says nothing about who can write there.
/// </summary>
public static class BrokerTrust
{
    // Accounts that hold write access to protected folders by design: Administrators,
    // CREATOR OWNER, SYSTEM and TrustedInstaller. Their write access is not this
    // account's write access.
    private static readonly HashSet<string> Ignored =
    [
        "S-1-5-32-544", "S-1-3-0", "S-1-5-18",
        "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464",
    ];

    // Any one of these rights is enough to change what runs from the object.
    private const FileSystemRights FolderWrite =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>
    /// Same as FolderWrite minus DeleteSubdirectoriesAndFiles, which has no meaning on a file.
    /// </summary>
    private const FileSystemRights FileWrite =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.Delete | FileSystemRights.ChangePermissions |
        FileSystemRights.TakeOwnership;

    public static IReadOnlySet<string> CurrentUserSids()
    {
        using var id = WindowsIdentity.GetCurrent();
        var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { id.User!.Value };
        foreach (var group in id.Groups ?? new IdentityReferenceCollection())
            sids.Add(group.Value);
        // Removing these after collecting groups means a member of Administrators is not flagged
        // for a folder only Administrators can write; an elevated token would otherwise always
        // look unsafe.
        sids.ExceptWith(Ignored);
        return sids;
    }

    /// <summary>
    /// Whether any of <paramref name="sids"/> is allowed to write to this object, which
    /// includes deleting it or changing its permissions or owner.
    /// </summary>
    public static bool IsWritableBy(FileSystemSecurity security, IReadOnlySet<string> sids, bool isFolder)
    {
        var rights = isFolder ? FolderWrite : FileWrite;

        // Inherited rules are included because they grant access just as explicit ones do. Deny
        // entries are skipped rather than subtracted, so an Allow for any of the account's SIDs
        // decides the answer.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Only Allow entries that apply to this object itself count; an inherit-only
            // entry applies to its children, not to it.
            if (rule.AccessControlType != AccessControlType.Allow)
                continue;
            // InheritOnly entries grant nothing on this object, so counting them would refuse
            // folders whose children alone are writable.
            if (rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly))
                continue;
            if ((rule.FileSystemRights & rights) == 0)
                continue;
            if (sids.Contains(rule.IdentityReference.Value))
                return true;
        }
        return false;
    }

    /// <summary>The reason, or null when the folder and the helper are in nobody else's hands.</summary>
    public static string? LocationProblem(string appFolder, string helperPath)
    {
        try
        {
            var sids = CurrentUserSids();
            if (IsWritableBy(new DirectoryInfo(appFolder).GetAccessControl(), sids, isFolder: true))
                return "Administrator features are off: the app is running from a folder your account " +
                       $"can change ({appFolder}). Install it with IxroZa-Setup (it goes to Program Files) to use them.";
            // The folder's own ACL above decides who can put a new file in here; this
            // decides whether the copy already here can be swapped for a planted one.
            if (File.Exists(helperPath) && IsWritableBy(new FileInfo(helperPath).GetAccessControl(), sids, isFolder: false))
                return "Administrator features are off: the app is running from a folder your account " +
                       $"can change ({appFolder}). Install it with IxroZa-Setup (it goes to Program Files) to use them.";
            return null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            return "Administrator features are off: the install folder's permissions could not be read " +
                   $"({ex.Message}).";
        }
    }
}
