/*
 * Samples the whole machine and every process, turning cumulative counters into per-interval rates
 * by keeping the previous readings in fields. Each Sample reads the process table, the system CPU
 * times, the memory status, the adapter byte counts and the PDH disk and GPU counters. It then
 * walks the process table once, pairing each entry with its previous values, a cached image path,
 * a GPU share and a window title. The baselines and caches are replaced at the end of each call.
 * Dispose closes the PDH query, after which disk figures stay zero and GPU reads null.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace Platform.Windows;

using Platform.Core.Monitoring;

/// <summary>
/// <para>
/// Turns two consecutive process tables (<see cref="SystemProcesses.Read"/>) into rates with
/// <see cref="SampleMath"/>: CPU share, disk transfer per second, plus the system totals from
/// <c>GetSystemTimes</c>, <c>GlobalMemoryStatusEx</c>, the PDH disk and GPU-engine counters and the
/// network adapters' byte counts.
/// </para>
/// <para>
/// Every rate covers the time since the previous <see cref="Sample"/>; the first system reading
/// covers the time since the sampler was built, and a process seen for the first time shows zero.
/// A process is identified by its id and creation time, so a reused id starts afresh.
/// <see cref="ProcessSample.StartTime"/> is the creation time converted with
/// <see cref="DateTime.FromFileTime"/>, the value <see cref="TaskController.EndAsync"/> compares.
/// </para>
/// </summary>
public sealed class ProcessSampler : IDisposable
{
    /// <summary>
    /// Cumulative CPU time in 100-ns ticks, plus cumulative read and write transfer counts, as of
    /// the last sample.
    /// </summary>
    private readonly record struct Previous(long Cpu, ulong Read, ulong Write);

    /// <summary>
    /// Passed by ref to SystemProcesses.Read, so whatever buffer Read leaves here is reused on the
    /// next sample.
    /// </summary>
    private byte[] _buffer = new byte[512 * 1024];
    /// <summary>
    /// Rebuilt on every sample from the current table only, so processes that have exited drop out.
    /// </summary>
    private Dictionary<(int Pid, long Created), Previous> _previous = new();
    private Dictionary<(int Pid, long Created), string?> _paths = new();
    /// <summary>
    /// Set at construction, so the first Sample's elapsed time runs from then.
    /// </summary>
    private long _at = Stopwatch.GetTimestamp();
    private long _idle, _kernel, _user;
    private ulong _sent, _received;

    /// <summary>
    /// Zero when PdhOpenQuery failed or after Dispose; Sample then skips all PDH reads.
    /// </summary>
    private IntPtr _query;
    /// <summary>
    /// Each handle is zero when its counter could not be added; Value and Gpu treat zero as
    /// unavailable.
    /// </summary>
    private readonly IntPtr _diskIdle, _diskRead, _diskWrite, _gpu;

    public ProcessSampler()
    {
        // Baselines for the first Sample's system CPU and network rates.
        GetSystemTimes(out _idle, out _kernel, out _user);
        (_sent, _received) = NetworkBytes();

        // Counters that cannot be added (no GPU engine counters on older drivers) stay zero and
        // read as unavailable. Rate counters need a first collection to have a base.
        if (PdhOpenQuery(null, IntPtr.Zero, out _query) == 0)
        {
            _diskIdle = Counter(@"\PhysicalDisk(_Total)\% Idle Time");
            _diskRead = Counter(@"\PhysicalDisk(_Total)\Disk Read Bytes/sec");
            _diskWrite = Counter(@"\PhysicalDisk(_Total)\Disk Write Bytes/sec");
            _gpu = Counter(@"\GPU Engine(*)\Utilization Percentage");
            PdhCollectQueryData(_query);
        }
    }

    /// <summary>
    /// Every rate in one snapshot shares the same elapsed interval, measured from the previous
    /// call. Calling twice in quick succession therefore gives rates over that short gap.
    /// </summary>
    public MonitorSnapshot Sample()
    {
        var now = Stopwatch.GetTimestamp();
        var elapsed = Stopwatch.GetElapsedTime(_at, now);
        _at = now;

        // The process table is read before the system times, so both describe roughly the same
        // moment.
        var entries = SystemProcesses.Read(ref _buffer);

        GetSystemTimes(out var idle, out var kernel, out var user);
        // Previous and current cumulative times go to SampleMath. The fields are overwritten right
        // after, so the next call covers only the new interval.
        var cpu = SampleMath.SystemCpu((ulong)_idle, (ulong)_kernel, (ulong)_user, (ulong)idle, (ulong)kernel, (ulong)user);
        (_idle, _kernel, _user) = (idle, kernel, user);

        // dwLength must hold the struct size before the call, or GlobalMemoryStatusEx rejects the
        // struct.
        var memory = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        GlobalMemoryStatusEx(ref memory);

        var (sent, received) = NetworkBytes();
        var sendRate = SampleMath.Rate(_sent, sent, elapsed);
        var receiveRate = SampleMath.Rate(_received, received, elapsed);
        (_sent, _received) = (sent, received);

        double diskActive = 0, diskRead = 0, diskWrite = 0;
        double? gpuTotal = null;
        var gpuByPid = new Dictionary<int, double>();
        // Without a query, or when collection fails, the disk figures stay 0 and the GPU figure
        // stays null. Example: idle 85 % gives 15 % active; an idle reading above 100 clamps to 0.
        if (_query != IntPtr.Zero && PdhCollectQueryData(_query) == 0)
        {
            // Active time is what the disk was not idle, as Task Manager shows it.
            diskActive = Value(_diskIdle) is { } idlePercent ? Math.Clamp(100 - idlePercent, 0, 100) : 0;
            diskRead = Value(_diskRead) ?? 0;
            diskWrite = Value(_diskWrite) ?? 0;
            // Gpu also fills gpuByPid as a side effect; a process missing from it later shows 0.
            gpuTotal = Gpu(gpuByPid);
        }

        // Built once per sample, so the window lookup per process is a dictionary hit.
        var windows = TopLevelWindows();
        var logical = Environment.ProcessorCount;
        // Fresh maps hold only the processes in this table; swapping them in later discards stale
        // keys.
        var previous = new Dictionary<(int Pid, long Created), Previous>(entries.Count);
        var paths = new Dictionary<(int Pid, long Created), string?>(entries.Count);
        var processes = new List<ProcessSample>(entries.Count);
        double own = 0;
        foreach (var e in entries)
        {
            // The creation time is part of the key, so a reused pid does not inherit the old
            // process's counters or path.
            var key = (e.Pid, e.CreateTime);
            var cpuTime = e.UserTime + e.KernelTime;
            double cpuPercent = 0, readRate = 0, writeRate = 0;
            // A key not seen last time keeps all three rates at 0.
            if (_previous.TryGetValue(key, out var before))
            {
                cpuPercent = SampleMath.CpuPercent(TimeSpan.FromTicks(before.Cpu), TimeSpan.FromTicks(cpuTime), elapsed, logical);
                readRate = SampleMath.Rate(before.Read, e.ReadTransfer, elapsed);
                writeRate = SampleMath.Rate(before.Write, e.WriteTransfer, elapsed);
            }
            // The cumulative values stored here become the baseline for the next call.
            previous[key] = new Previous(cpuTime, e.ReadTransfer, e.WriteTransfer);

            // The image path is looked up once per process; a process that cannot be opened
            // keeps a null path and shows as access denied.
            if (!_paths.TryGetValue(key, out var path))
            {
                // Pid 0 is never opened and keeps a null path. A cached null is also reused, so a
                // process that was denied once is not retried.
                path = e.Pid == 0 ? null : ImagePath(e.Pid);
            }
            paths[key] = path;

            // This process's own CPU share is passed separately into SystemSample.
            if (e.Pid == Environment.ProcessId)
            {
                own = cpuPercent;
            }
            // title is null when the pid has no visible unowned window, and "" when its windows
            // all lack text.
            windows.TryGetValue(e.Pid, out var title);
            // A window with an empty title still counts as having a window but passes a null
            // title. A creation time of 0 gives a null start time, and a null path sets the last
            // flag.
            processes.Add(new ProcessSample(
                e.Pid, e.Name, path, e.SessionId, cpuPercent, e.PrivateWorkingSet, e.WorkingSet, readRate, writeRate,
                gpuByPid.TryGetValue(e.Pid, out var gpu) ? gpu : 0, e.Threads, e.Handles,
                e.CreateTime > 0 ? DateTime.FromFileTime(e.CreateTime) : null,
                title is not null, title is { Length: > 0 } ? title : null, path is null));
        }
        // Swapping the maps only after the loop keeps _previous intact while the loop reads from
        // it.
        _previous = previous;
        _paths = paths;

        // DateTime.Now stamps the snapshot in local time. The process count leaves out pid 0.
        var system = new SystemSample(
            DateTime.Now, cpu, memory.ullTotalPhys, memory.ullAvailPhys,
            // The page-file figures of MEMORYSTATUSEX are the commit charge and the commit limit.
            memory.ullTotalPageFile - memory.ullAvailPageFile, memory.ullTotalPageFile,
            diskActive, diskRead, diskWrite, sendRate, receiveRate, gpuTotal,
            entries.Count(e => e.Pid != 0), own);
        return new MonitorSnapshot(system, processes);
    }

    /// <summary>The full image path through <c>QueryFullProcessImageName</c>, or null when the
    /// process cannot be opened (gone, or protected).</summary>
    public static string? ImagePath(int pid)
    {
        // Limited query access is enough for QueryFullProcessImageName and can be granted for more
        // processes than full query access.
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (handle == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            // size goes in as the capacity of 1024 characters and comes back as the characters
            // written. A longer path makes the call fail, and null is returned.
            var buffer = new StringBuilder(1024);
            var size = buffer.Capacity;
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        finally
        {
            // Runs whether or not the query succeeded, so the handle never leaks.
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Only the PDH query needs closing, because closing a query also frees its counters.
    /// </summary>
    public void Dispose()
    {
        if (_query != IntPtr.Zero)
        {
            PdhCloseQuery(_query);
            // Zeroing the handle makes a second Dispose do nothing and makes later Sample calls
            // skip PDH.
            _query = IntPtr.Zero;
        }
    }

    /// <summary>Bytes sent and received so far over every adapter that is up, loopback aside.</summary>
    private static (ulong Sent, ulong Received) NetworkBytes()
    {
        ulong sent = 0, received = 0;
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are down or are loopback are left out of both totals.
                if (adapter.OperationalStatus != OperationalStatus.Up
                    || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                var statistics = adapter.GetIPStatistics();
                sent += (ulong)statistics.BytesSent;
                received += (ulong)statistics.BytesReceived;
            }
        }
        catch (NetworkInformationException) { }
        // If enumeration throws NetworkInformationException, the totals summed so far are
        // returned.
        return (sent, received);
    }

    /// <summary>
    /// Engine instances are named <c>pid_1234_luid_…_phys_0_eng_3_engtype_3D</c>. A process's figure
    /// is its busiest engine; the system figure is the busiest engine over all processes, as Task
    /// Manager shows both. Null when the counters are missing.
    /// </summary>
    private unsafe double? Gpu(Dictionary<int, double> byPid)
    {
        if (_gpu == IntPtr.Zero)
        {
            return null;
        }
        // The first call, with size 0 and no buffer, must answer PDH_MORE_DATA and report the
        // bytes needed. Any other result gives null.
        uint size = 0;
        if (PdhGetFormattedCounterArray(_gpu, PDH_FMT_DOUBLE, ref size, out _, IntPtr.Zero) != PDH_MORE_DATA)
        {
            return null;
        }
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            // count is the number of instance items. The instance names point into this same
            // buffer, so it is freed only after the loop.
            if (PdhGetFormattedCounterArray(_gpu, PDH_FMT_DOUBLE, ref size, out var count, buffer) != 0)
            {
                return null;
            }
            var perProcessEngine = new Dictionary<(int Pid, string Engine), double>();
            var perEngine = new Dictionary<string, double>();
            var items = (PDH_FMT_COUNTERVALUE_ITEM*)buffer;
            for (var i = 0; i < count; i++)
            {
                var item = items[i];
                // Statuses 0 and 1 are valid and new data; any higher status skips the instance.
                if (item.Value.CStatus > 1)
                {
                    continue;
                }
                var name = new string(item.Name);
                var luid = name.IndexOf("_luid_", StringComparison.Ordinal);
                var type = name.IndexOf("_engtype_", StringComparison.Ordinal);
                // Example: "pid_1234_luid_0x1_phys_0_eng_3_engtype_3D" has "_luid_" at index 8, so
                // the pid parses from characters 4 to 8 as 1234.
                if (!name.StartsWith("pid_", StringComparison.Ordinal) || luid < 0
                    || !int.TryParse(name.AsSpan(4, luid - 4), out var pid))
                {
                    continue;
                }
                // The engine key runs from "_luid_" up to "_engtype_", here
                // "_luid_0x1_phys_0_eng_3". Without "_engtype_" it runs to the end of the name.
                var engine = type > luid ? name[luid..type] : name[luid..];
                // Instances that share a pid and an engine are added together.
                perProcessEngine[(pid, engine)] = perProcessEngine.GetValueOrDefault((pid, engine)) + item.Value.Double;
                // Across processes, each engine's load is summed.
                perEngine[engine] = perEngine.GetValueOrDefault(engine) + item.Value.Double;
            }
            foreach (var ((pid, _), value) in perProcessEngine)
            {
                // A process gets its busiest engine, capped at 100. For example, 3D at 40 and copy
                // at 10 give 40.
                byPid[pid] = Math.Max(byPid.GetValueOrDefault(pid), Math.Min(value, 100));
            }
            // With counters present but no valid instances, the result is 0 and not null.
            return perEngine.Count == 0 ? 0 : Math.Min(perEngine.Values.Max(), 100);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Visible, unowned top-level windows by process: the first non-empty title, or "".</summary>
    private static Dictionary<int, string> TopLevelWindows()
    {
        var windows = new Dictionary<int, string>();
        EnumWindows((h, _) =>
        {
            // Returning true tells EnumWindows to continue with the next window.
            if (!IsWindowVisible(h) || GetWindow(h, GW_OWNER) != IntPtr.Zero)
            {
                return true;
            }
            GetWindowThreadProcessId(h, out var pid);
            var length = GetWindowTextLength(h);
            var title = "";
            if (length > 0)
            {
                var text = new StringBuilder(length + 1);
                GetWindowText(h, text, text.Capacity);
                title = text.ToString();
            }
            // A later non-empty title replaces an earlier empty one. For example, titles "",
            // "Editor", "Other" for one pid keep "Editor".
            if (!windows.TryGetValue(pid, out var known) || known.Length == 0)
            {
                windows[pid] = title;
            }
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    /// <summary>
    /// English counter paths are used so the names match on any display language. A failed add
    /// yields a zero handle.
    /// </summary>
    private IntPtr Counter(string path) =>
        PdhAddEnglishCounter(_query, path, IntPtr.Zero, out var counter) == 0 ? counter : IntPtr.Zero;

    /// <summary>
    /// Null when the handle is zero, the read fails, or the status is above new data.
    /// </summary>
    private static double? Value(IntPtr counter) =>
        counter != IntPtr.Zero && PdhGetFormattedCounterValue(counter, PDH_FMT_DOUBLE, out _, out var value) == 0
            && value.CStatus <= 1 ? value.Double : null;

    #region Native

    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint GW_OWNER = 4;
    private const uint PDH_FMT_DOUBLE = 0x200;
    /// <summary>
    /// The PDH status returned when the supplied buffer is too small for the data.
    /// </summary>
    private const uint PDH_MORE_DATA = 0x800007D2;

    /// <summary>
    /// The field order must match the Win32 MEMORYSTATUSEX layout, because the struct is filled by
    /// position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
        public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    /// <summary>PDH_FMT_COUNTERVALUE with the double member of its union.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PDH_FMT_COUNTERVALUE
    {
        public uint CStatus;
        public double Double;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct PDH_FMT_COUNTERVALUE_ITEM
    {
        /// <summary>
        /// Points into the buffer allocated in Gpu and is valid only until that buffer is freed.
        /// </summary>
        public char* Name;
        public PDH_FMT_COUNTERVALUE Value;
    }

    private delegate bool EnumWindowsProc(IntPtr h, IntPtr l);

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr l);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr h);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr h, uint command);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, out int pid);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextLengthW")]
    private static extern int GetWindowTextLength(IntPtr h);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")]
    private static extern int GetWindowText(IntPtr h, StringBuilder text, int max);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhOpenQueryW")]
    private static extern uint PdhOpenQuery(string? source, IntPtr user, out IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhAddEnglishCounterW")]
    private static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr user, out IntPtr counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll")]
    private static extern uint PdhGetFormattedCounterValue(IntPtr counter, uint format, out uint type, out PDH_FMT_COUNTERVALUE value);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhGetFormattedCounterArrayW")]
    private static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint size, out uint count, IntPtr buffer);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(IntPtr query);

    #endregion
}
