using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Channels;

using Platform.Broker.Contracts;

namespace Platform.Broker;

/// <summary>
/// The elevated helper. Started by the app's BrokerClient as
/// <c>--pipe &lt;name&gt; --client &lt;app process id&gt; --user &lt;app user's SID&gt;</c>; it serves
/// one connection on that pipe and exits when the pipe closes or the app exits.
/// </summary>
internal static class Program
{
    /// <summary>The client gives up connecting after a minute.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(60);

    private static async Task<int> Main(string[] args)
    {
        // Profiler and start-up hook variables would have loaded code before Main; refuse to serve.
        if (BrokerSafety.UnsafeEnvironment(Environment.GetEnvironmentVariables()).Count > 0)
            return 1;

        string? pipeName = null, user = null, client = null;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--pipe": pipeName = args[i + 1]; break;
                case "--client": client = args[i + 1]; break;
                case "--user": user = args[i + 1]; break;
            }
        }
        if (pipeName is null || user is null || !int.TryParse(client, out var clientId))
            return 2;

        // Not disposed: the client's Exited event may still fire while the process ends.
        var stop = new CancellationTokenSource();
        try
        {
            var app = Process.GetProcessById(clientId);
            app.EnableRaisingEvents = true;
            app.Exited += (_, _) => stop.Cancel();
            if (app.HasExited)
                return 0;
        }
        catch (ArgumentException)
        {
            // The app has already exited.
            return 0;
        }
        catch (Win32Exception)
        {
            // An app under another account may not be open to this one; the pipe closing still ends the helper.
        }

        // Read/write for the app's account, full control for the helper's own, nobody else.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(user), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));

        // FirstPipeInstance: if another process already holds the name, this fails instead of sharing it.
        using var pipe = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
        try
        {
            using var connect = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            connect.CancelAfter(ConnectTimeout);
            await pipe.WaitForConnectionAsync(connect.Token);

            var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            using var reader = new StreamReader(pipe, encoding);
            using var writer = new StreamWriter(pipe, encoding) { AutoFlush = true };

            // A read stays pending while a request runs: the client sends nothing until it has its
            // reply, so end of stream there means it has gone, and the running tool is stopped.
            var lines = Channel.CreateBounded<string>(1);
            _ = Task.Run(async () =>
            {
                try
                {
                    while (await BrokerRequestHandler.ReadLineAsync(reader, stop.Token) is { } line)
                        await lines.Writer.WriteAsync(line, stop.Token);
                }
                catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
                {
                }
                finally
                {
                    stop.Cancel();
                }
            });

            await foreach (var line in lines.Reader.ReadAllAsync(stop.Token))
            {
                var reply = await BrokerRequestHandler.HandleAsync(line, Environment.SystemDirectory, stop.Token);
                await writer.WriteLineAsync(BrokerWire.Write(reply).AsMemory(), stop.Token);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            // No client within the minute, the pipe closed or the app exited.
        }
        return 0;
    }
}
