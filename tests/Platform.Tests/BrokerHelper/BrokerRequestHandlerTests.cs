/*
 * These tests drive BrokerRequestHandler end to end. Each request is written as a wire line and
 * handled against a temporary folder that is passed as the system folder. Tools are shell scripts
 * saved under the file names the command builder joins to that folder, so a real child process
 * runs and its exit code and output come back in the reply. ReadLineAsync is checked for its
 * length bound, and cancellation is checked by confirming the running tool is killed. Each test
 * instance gets its own folder, which Dispose deletes with all its contents.
 */
using Platform.Broker;
using Platform.Broker.Contracts;

namespace Platform.Tests.BrokerHelper;

public sealed class BrokerRequestHandlerTests : IDisposable
{
    // Stands in for the system folder: the tools are small shell scripts under the names
    // BrokerCommands joins to it.
    private readonly string _systemDir = Directory.CreateTempSubdirectory("broker-tools-").FullName;

    public void Dispose() => Directory.Delete(_systemDir, recursive: true);

    /// <summary>
    /// This writes an executable script with an sh shebang, so the handler starts it as though it
    /// were the named tool.
    /// </summary>
    private void Tool(string name, string script)
    {
        var path = Path.Combine(_systemDir, name);
        File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
        // Windows has no execute bit; the tests run on Linux.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static string Line(BrokerRequest request) => BrokerWire.Write(request);

    [Fact]
    public async Task Request_refused_by_validation_gets_the_validators_reason()
    {
        var request = new BrokerRequest(BrokerOperation.ChkdskScan, Volume: @"C:\");

        var reply = await BrokerRequestHandler.HandleAsync(Line(request), _systemDir, CancellationToken.None);

        Assert.False(reply.Ok);
        // The handler passes validation's message through unchanged, so the reply matches a fresh
        // Validate call on the same request.
        Assert.Equal(BrokerValidation.Validate(request), reply.Error);
    }

    [Fact]
    public async Task Line_over_the_size_bound_is_refused_and_the_next_line_still_served()
    {
        // The wire holds a line three times the bound followed by a valid Ping line. The reader
        // must consume the whole long line so that the next read starts at the Ping.
        var wire = new StringReader(new string('x', BrokerSafety.MaxRequestChars * 3) + "\n"
            + Line(new BrokerRequest(BrokerOperation.Ping)) + "\n");

        var tooLong = await BrokerRequestHandler.ReadLineAsync(wire, CancellationToken.None);
        var refused = await BrokerRequestHandler.HandleAsync(tooLong!, _systemDir, CancellationToken.None);
        var ping = await BrokerRequestHandler.HandleAsync(
            (await BrokerRequestHandler.ReadLineAsync(wire, CancellationToken.None))!, _systemDir, CancellationToken.None);

        // The read stops at one character past the bound, which is enough for HandleAsync to tell
        // that the line was too long.
        Assert.Equal(BrokerSafety.MaxRequestChars + 1, tooLong!.Length);
        Assert.False(refused.Ok);
        Assert.Equal("The request is too long.", refused.Error);
        Assert.True(ping.Ok);
    }

    [Fact]
    public async Task Tool_operation_runs_the_built_command_and_reports_exit_code_and_output()
    {
        Tool("Dism.exe", "echo \"ran $*\"\nexit 3");

        var reply = await BrokerRequestHandler.HandleAsync(
            Line(new BrokerRequest(BrokerOperation.DismCheckHealth)), _systemDir, CancellationToken.None);

        // A tool that ran is Ok whatever its exit code; the exit code and output carry the result.
        Assert.True(reply.Ok);
        Assert.Equal(3, reply.ExitCode);
        // The output echoes the arguments the builder chose for DismCheckHealth, in order.
        Assert.Equal("ran /Online /Cleanup-Image /CheckHealth /English\n", reply.Output);
    }

    [Fact]
    public async Task Missing_tool_is_reported_not_ok()
    {
        // No sfc.exe script is written here, so starting the process fails and the error names the
        // file.
        var reply = await BrokerRequestHandler.HandleAsync(
            Line(new BrokerRequest(BrokerOperation.SfcVerifyOnly)), _systemDir, CancellationToken.None);

        Assert.False(reply.Ok);
        Assert.Contains("sfc.exe", reply.Error);
    }

    [Fact]
    public async Task Running_tool_is_stopped_when_the_client_goes_away()
    {
        // The script records its pid and then execs sleep, so the recorded pid belongs to the
        // long-running process that cancellation must end.
        Tool("sfc.exe", "echo $$ > \"$0.pid\"\nexec sleep 60");
        var pidFile = Path.Combine(_systemDir, "sfc.exe.pid");
        using var clientGone = new CancellationTokenSource();

        var run = BrokerRequestHandler.HandleAsync(
            Line(new BrokerRequest(BrokerOperation.SfcScanNow)), _systemDir, clientGone.Token);
        // The test waits for the trailing newline so the pid is read only after it has been fully
        // written, for up to 10 seconds.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(pidFile) && File.ReadAllText(pidFile).EndsWith('\n'), 10_000));
        var pid = int.Parse(File.ReadAllText(pidFile));
        clientGone.Cancel();

        // Cancellation surfaces as an exception from the handler, not as a reply.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.True(SpinWait.SpinUntil(() => !Running(pid), 5_000));
    }

    // A killed child may linger as a zombie (state Z) until it is reaped.
    private static bool Running(int pid)
    {
        // In /proc/<pid>/stat the state letter follows the closing parenthesis of the process
        // name. Once the process is gone, reading the file throws an IOException, which counts as
        // not running.
        try { return !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z "); }
        catch (IOException) { return false; }
    }
}
