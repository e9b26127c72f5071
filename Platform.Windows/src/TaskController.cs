/*
 * Finds, describes and ends Windows processes, and lists installed services. Identify collects a
 * process's name, session, image path and signature, and marks the process access denied when it
 * cannot be read. EndAsync opens a handle and compares the caller's creation time with the live
 * process. It then asks the protection rules about the Identify result, and either posts close
 * messages and waits, or passes the checked handles to Terminate. Tree mode gets descendants from
 * a WMI snapshot through ChildPids and checks each one the same way before anything is ended.
 * ServiceReader joins WMI service details to ServiceController's list on a background task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Platform.Core.Monitoring;

namespace Platform.Windows
{
    /// <summary>
    /// Task Manager backend with a hard safety property: nothing is ended without the exact
    /// process identity (PID + creation time) the user saw, re-verified immediately before acting.
    /// </summary>
    public sealed class TaskController
    {
        /// <summary>
        /// How long a polite close waits for the process to exit. WaitExitAsync polls in 100 ms
        /// steps, so 5 seconds is about 50 checks.
        /// </summary>
        public static readonly TimeSpan PoliteWait = TimeSpan.FromSeconds(5);
        private ProtectionRules _rules;
        private SignatureVerifier _signatures;

        /// <summary>
        /// Both dependencies are kept as given. The rules decide in EndAsync whether a process may
        /// be ended, and the verifier checks the image file in Identify.
        /// </summary>
        public TaskController(ProtectionRules rules, SignatureVerifier signatures)
        {
            _rules = rules;
            _signatures = signatures;
        }

        /// <summary>Everything the UI needs to show and decide about one process.</summary>
        public ProcessIdentity Identify(int pid)
        {
            // Read before the Process lookup, so the path is included even in the exited result
            // returned by the first catch.
            string? path = ProcessSampler.ImagePath(pid);
            bool protectedView = false;
            string name = "?";
            int session = -1;

            try
            {
                // GetProcessById throws ArgumentException when no process has this pid. That case
                // returns an exited identity with an unchecked signature instead of an error.
                using var proc = Process.GetProcessById(pid);
                name = proc.ProcessName;
                session = proc.SessionId;
                // If this read throws, the catch below marks the process access denied even though
                // name and session are already filled in.
                _ = proc.TotalProcessorTime; // touched once so we know we can read it
                if (proc.SessionId != Process.GetCurrentProcess().SessionId)
                {
                    // Another user's session: we cannot query or end it. Show it read-only.
                    protectedView = true;
                }
            }
            catch (ArgumentException) { return new ProcessIdentity(pid, name, path, SignatureInfo.NotChecked, -1, false, false, Exited: true); }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                protectedView = true; // access denied: visible but not endable
            }

            // Without a path the verifier is not called and the signature is recorded as
            // Unavailable.
            var sig = path is null
                ? new SignatureInfo(SignatureState.Unavailable, null, false)
                : _signatures.Verify(path);

            return new ProcessIdentity(pid, name, path, sig, session,
                IsOwnProcess: pid == Environment.ProcessId, AccessDenied: protectedView);
        }

        // ---------- ending, with identity re-verification ----------

        public async Task<EndResult> EndAsync(int pid, DateTime expectedStart, EndMode mode, CancellationToken ct = default)
        {
            // The handle stays open for the whole method, and every later check and the
            // termination act on it, so the verified process is the one that gets ended. The using
            // disposes it on every return path, including the tree case.
            using var handle = NativeProcess.OpenProcess(NativeProcess.Access, false, pid);
            if (handle.IsInvalid)
            {
                // Read straight after OpenProcess, because any further API call could replace the
                // last error.
                int err = Marshal.GetLastWin32Error();
                // Invalid parameter is taken to mean the pid names no running process. Any other
                // failure, such as access denied, is refused.
                return err == NativeProcess.ErrorInvalidParameter
                    ? new EndResult(EndOutcome.AlreadyExited, "The process had already exited.", Array.Empty<int>())
                    : new EndResult(EndOutcome.Refused, "Not allowed to inspect this process, so it was not ended.", Array.Empty<int>());
            }

            var startTime = CreationTime(handle);
            // A failed time read is refused too. DateTime equality compares ticks only, so
            // expectedStart must be the local time that FromFileTime produces, exact to the tick.
            if (startTime is null || startTime != expectedStart)
            {
                return new EndResult(EndOutcome.Refused,
                    "That process ID now belongs to a different program. Nothing was ended.",
                    Array.Empty<int>());
            }

            // The rules see the same ProcessIdentity the UI gets, including AccessDenied and
            // IsOwnProcess. When they refuse, their Reason goes to the user unchanged.
            var decision = _rules.Evaluate(Identify(pid));
            if (!decision.CanEnd)
            {
                return new EndResult(EndOutcome.Refused, decision.Reason, Array.Empty<int>());
            }

            switch (mode)
            {
                case EndMode.Polite:
                {
                    // Zero means no window was asked to close, so the method stops here without
                    // forcing anything.
                    int posted = PostCloseToWindows(pid);
                    if (posted == 0)
                    {
                        return new EndResult(EndOutcome.NoWindowToClose,
                            "This process has no window to close politely. Use End task to stop it " +
                            "(unsaved work in it would be lost).",
                            Array.Empty<int>());
                    }

                    // Cancelling ct makes Task.Delay throw, so a cancelled wait leaves EndAsync as
                    // an exception rather than an EndResult.
                    bool exited = await WaitExitAsync(handle, PoliteWait, ct);
                    return exited
                        ? new EndResult(EndOutcome.Ended, "The program closed normally.", new[] { pid })
                        : new EndResult(EndOutcome.StillRunning,
                            $"Asked {posted} window(s) to close; the program is still running (it may be " +
                            "showing a save prompt). Nothing was forced.",
                            Array.Empty<int>());
                }

                case EndMode.Force:
                    // The root handle is passed as it is; the using above disposes it, not
                    // Terminate.
                    return Terminate(new[] { (pid, handle) });

                case EndMode.Tree:
                {
                    // Each child handle belongs to this list once added and is disposed in the
                    // finally, however the block exits.
                    var targets = new List<(int pid, SafeProcessHandle handle)>();
                    try
                    {
                        foreach (int child in ChildPids(pid))
                        {
                            var ch = NativeProcess.OpenProcess(NativeProcess.Access, false, child);
                            // Children that cannot be opened, for example because they exited or
                            // access is denied, are left out rather than refusing the tree.
                            if (ch.IsInvalid) { ch.Dispose(); continue; }
                            // A child counts only if it was created no earlier than the root
                            // process; otherwise the pid was recycled – skip it.
                            startTime = CreationTime(ch);
                            // A child created at exactly the root's start time still counts.
                            if (startTime is null || startTime < expectedStart)
                            {
                                ch.Dispose();
                                continue;
                            }
                            // One protected descendant refuses the whole tree before any process
                            // is terminated.
                            var cd = _rules.Evaluate(Identify(child));
                            if (!cd.CanEnd)
                            {
                                // This handle is not yet in targets, so the finally would not
                                // close it.
                                ch.Dispose();
                                return new EndResult(EndOutcome.Refused,
                                    $"A child process (PID {child}) is protected: {cd.Reason} Nothing was ended.",
                                    Array.Empty<int>());
                            }
                            targets.Add((child, ch));
                        }

                        // ChildPids is breadth first, so reversing puts deeper descendants before
                        // their parents. Root 10 with children 20 and 30 and grandchild 40 gives
                        // 40, 30, 20, then 10.
                        targets.Reverse();              // children first ...
                        targets.Add((pid, handle));     // ... root last
                        return Terminate(targets);
                    }
                    finally
                    {
                        foreach (var (_, h) in targets)
                        {
                            // The root handle stays with the outer using; only child handles are
                            // closed here.
                            if (!ReferenceEquals(h, handle)) h.Dispose();
                        }
                    }
                }
            }

            return new EndResult(EndOutcome.Failed, "Unknown mode.", Array.Empty<int>());
        }

        private static DateTime? CreationTime(SafeProcessHandle h)
        {
            // Only the creation time is used. FromFileTime converts the FILETIME to local time.
            if (!NativeProcess.GetProcessTimes(h, out long creation, out _, out _, out _)) return null;
            return DateTime.FromFileTime(creation);
        }

        private static async Task<bool> WaitExitAsync(SafeProcessHandle h, TimeSpan timeout, CancellationToken ct)
        {
            // Polls instead of blocking so the wait can be cancelled. The check after the loop
            // catches an exit during the last 100 ms delay.
            DateTime until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until)
            {
                if (NativeProcess.WaitForSingleObject(h, 0) == NativeProcess.WaitObject0) return true;
                await Task.Delay(100, ct);
            }
            return NativeProcess.WaitForSingleObject(h, 0) == NativeProcess.WaitObject0;
        }

        /// <summary>Termination happens here and only here, on handles whose identity passed the checks.</summary>
        private static EndResult Terminate(IReadOnlyList<(int pid, SafeProcessHandle handle)> targets)
        {
            var ended = new List<int>();
            // Keeps the message of the first failed target only; later failures do not replace it.
            string? failure = null;
            foreach (var (pid, h) in targets)
            {
                // A failed TerminateProcess still counts as ended when the handle is already
                // signalled, i.e. the process exited on its own in between.
                // The error is read before the wait below, which would overwrite it.
                bool terminated = NativeProcess.TerminateProcess(h, 1);
                int error = Marshal.GetLastWin32Error();
                if (terminated ||
                    NativeProcess.WaitForSingleObject(h, 0) == NativeProcess.WaitObject0)
                {
                    ended.Add(pid);
                }
                else failure ??= new System.ComponentModel.Win32Exception(error).Message;
            }

            // All stops at the first handle that has not exited, waiting up to 5 seconds for each
            // handle until then. Targets that failed to terminate are waited on too, so one that
            // keeps running makes the result StillRunning.
            bool gone = targets.All(t => NativeProcess.WaitForSingleObject(t.handle, 5000) == NativeProcess.WaitObject0);
            // Failed only when no target ended. A partial success is reported through the ended
            // list with Ended or StillRunning.
            if (ended.Count == 0) return new EndResult(EndOutcome.Failed, "Windows refused: " + failure, Array.Empty<int>());
            return gone
                ? new EndResult(EndOutcome.Ended, "The process was ended. Unsaved work in it is lost.", ended)
                : new EndResult(EndOutcome.StillRunning, "Windows accepted the request but the process has not exited yet.", ended);
        }

        /// <summary>
        /// All transitive children, breadth first. The caller re-checks creation times, so a
        /// racing/recycled pid cannot make us end an unrelated process.
        /// </summary>
        public static IReadOnlyList<int> ChildPids(int parent)
        {
            // Takes a snapshot of every process's parent link from WMI. If the query fails, the
            // tree has no children and Tree mode ends just the root.
            var parentLinks = new List<(int pid, int ppid)>();
            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT ProcessId, ParentProcessId FROM Win32_Process");
                foreach (ManagementObject o in s.Get())
                {
                    using (o)
                        parentLinks.Add((Convert.ToInt32(o["ProcessId"]), Convert.ToInt32(o["ParentProcessId"])));
                }
            }
            catch (ManagementException) { return Array.Empty<int>(); }

            var result = new List<int>();
            var queue = new Queue<int>(new[] { parent });
            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                // Excluding the parent and pids already found stops a cycle in the parent links,
                // possible after pid reuse, from looping forever or listing the root as its own
                // descendant.
                foreach (var (Pid, Ppid) in parentLinks.Where(a => a.ppid == cur && a.pid != parent && !result.Contains(a.pid)))
                {
                    result.Add(Pid);
                    queue.Enqueue(Pid);
                }
            }
            return result;
        }

        public static (string? CommandLine, int? ParentPid) Details(int pid)
        {
            try
            {
                // Filtered by pid, and only the first matching row is read. No row gives the same
                // nulls as a failed query.
                using var s = new ManagementObjectSearcher(
                    $"SELECT CommandLine, ParentProcessId FROM Win32_Process WHERE ProcessId = {pid}");
                foreach (ManagementObject o in s.Get())
                {
                    using (o)
                        return (o["CommandLine"] as string, Convert.ToInt32(o["ParentProcessId"]));
                }
            }
            catch (ManagementException) { /* not available without rights -> shown as unavailable */ }
            return (null, null);
        }

        private static int PostCloseToWindows(int pid)
        {
            int count = 0;
            // The callback always returns true, so every top-level window is visited.
            Native.EnumWindows((h, _) =>
            {
                Native.GetWindowThreadProcessId(h, out int owner);
                // Skips windows of other processes, hidden windows and windows that have an owner,
                // so only the program's unowned visible windows are asked to close.
                if (owner != pid || !Native.IsWindowVisible(h) || Native.GetWindow(h, Native.GW_OWNER) != IntPtr.Zero)
                    return true;
                // Only successful posts are counted; this count is reported to the user by the
                // Polite branch.
                if (Native.PostMessage(h, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero)) count++;
                return true;
            }, IntPtr.Zero);
            return count;
        }

        private static class NativeProcess
        {
            public const uint Access = 0x1000 | 0x0001 | 0x100000; // QUERY_LIMITED_INFO | TERMINATE | SYNCHRONIZE
            /// <summary>
            /// WaitForSingleObject returns this when the process handle is signalled, which means
            /// the process has exited.
            /// </summary>
            public const uint WaitObject0 = 0;
            /// <summary>
            /// What OpenProcess reports when the pid does not name a live process.
            /// </summary>
            public const int ErrorInvalidParameter = 87;

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool GetProcessTimes(SafeProcessHandle h, out long creation, out long exit,
                out long kernel, out long user);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool TerminateProcess(SafeProcessHandle h, uint exitCode);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern uint WaitForSingleObject(SafeProcessHandle h, uint ms);
        }

        private static class Native
        {
            public const uint WM_CLOSE = 0x0010;
            public const uint GW_OWNER = 4;

            public delegate bool EnumWindowsProc(IntPtr h, IntPtr l);

            [DllImport("user32.dll")]
            public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr l);

            [DllImport("user32.dll")]
            public static extern uint GetWindowThreadProcessId(IntPtr h, out int pid);

            [DllImport("user32.dll")]
            public static extern bool IsWindowVisible(IntPtr h);

            [DllImport("user32.dll")]
            public static extern IntPtr GetWindow(IntPtr h, uint cmd);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
        }
    }

    /// <summary>Windows services and drivers, with their dependency graph.</summary>
    public sealed class ServiceReader
    {
        /// <summary>
        /// Runs on the thread pool. ct can cancel the task before it starts and is checked once per
        /// service.
        /// </summary>
        public Task<IReadOnlyList<ServiceRow>> ReadAsync(CancellationToken ct = default) => Task.Run(() =>
        {
            // WMI details keyed case-insensitively by service name. A service missing here gets
            // the default tuple, with null strings and pid 0.
            var details = new Dictionary<string, (string? account, int pid, string? path, string? description,
                string startMode)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT Name, StartName, ProcessId, PathName, Description, StartMode FROM Win32_Service");
                foreach (ManagementObject o in s.Get())
                {
                    using (o)
                        details[(string)o["Name"]] = (
                            o["StartName"] as string,
                            Convert.ToInt32(o["ProcessId"]),
                            o["PathName"] as string,
                            o["Description"] as string,
                            o["StartMode"] as string ?? "");
                }
            }
            catch (ManagementException) { /* WMI unavailable: show what ServiceController gives */ }

            var rows = new List<ServiceRow>();
            // ServiceController decides which services appear and WMI only adds columns, so a WMI
            // failure still lists the services.
            foreach (var svc in ServiceController.GetServices())
            {
                ct.ThrowIfCancellationRequested();
                using (svc)
                {
                    details.TryGetValue(svc.ServiceName, out var d);
                    string[] depends = Array.Empty<string>(), dependents = Array.Empty<string>();
                    // Dependency lookups can fail per service; the row is still added with empty
                    // arrays.
                    try
                    {
                        depends = svc.ServicesDependedOn.Select(d => d.ServiceName).ToArray();
                        dependents = svc.DependentServices.Select(d => d.ServiceName).ToArray();
                    }
                    catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }

                    // Flagged when the image path contains a Windows folder segment. With no WMI
                    // path the flag is false.
                    bool microsoft = d.path?.Contains("\\Windows\\", StringComparison.OrdinalIgnoreCase) == true;
                    // Start mode uses the WMI text and falls back to ServiceController's StartType
                    // when that text is empty or missing.
                    rows.Add(new ServiceRow(
                        svc.ServiceName, svc.DisplayName, svc.Status.ToString(),
                        d.startMode?.Length > 0 ? d.startMode! : svc.StartType.ToString(),
                        d.account, d.pid, d.path, d.description, depends, dependents, microsoft));
                }
            }
            // Sorted by display name in the current culture, ignoring case.
            return (IReadOnlyList<ServiceRow>)rows.OrderBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }, ct);
    }
}
