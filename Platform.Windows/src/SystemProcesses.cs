#region Using Directives

using System.Runtime.InteropServices;

#endregion

namespace Platform.Windows;

/// <summary>
/// <para>
/// One <c>NtQuerySystemInformation(SystemProcessInformation)</c> call returns the whole table for every process. It
/// includes the image name, CPU times, working set, handle count and read/write transfer.
/// </para>
/// <para>
/// That costs reading native structures by offset, which the compiler cannot check. The constants below are the
/// single place those offsets live.
/// </para>
/// </summary>
public static class SystemProcesses
{
    /// <summary>
    /// A snapshot of one process as the system reports it. It has deliberately fewer fields than a full
    /// <c>SYSTEM_PROCESS_INFORMATION</c> entry.
    /// </summary>
    public readonly record struct Entry(
        int Pid, int ParentPid,
        string Name,
        long CreateTime, long UserTime, long KernelTime,    // 100 ns, and 100 ns of CPU — both accumulate
        int Threads, int Handles, int SessionId,
        long WorkingSet, long PrivateWorkingSet,            // bytes; private is net of the shared DLL pages
        ulong ReadTransfer, ulong WriteTransfer);           // bytes since the process started — not a rate

    #region Native

    private const int SystemProcessInformation    = 5;
    private const uint STATUS_INFO_LENGTH_MISMATCH = 0xC0000004;

    /// <summary>
    /// These offsets match only the 64-bit layout, which is why Read refuses a 32-bit process.
    /// </summary>
    private const int OffNext        =   0, OffThreads      =   4;
    private const int OffPrivateWs   =   8, OffCreate       =  32;
    private const int OffUser        =  40, OffKernel       =  48;
    private const int OffNameLen     =  56, OffNameBuf      =  64;
    private const int OffPid         =  80, OffParent       =  88;
    private const int OffHandles     =  96, OffSession      = 100;
    private const int OffWorkingSet  = 144;
    private const int OffReadXfer    = 232, OffWriteXfer    = 240;

    [DllImport("ntdll.dll")]
    private static extern uint NtQuerySystemInformation(int infoClass, byte[] buffer, int length, out int returned);

    /// <summary>
    /// The call on a buffer pinned here, with the address it ran at: the name pointers it writes are absolute to
    /// that address, even when the array later moves.
    /// </summary>
    private static unsafe uint Query(byte[] buffer, out int returned, out long callBase)
    {
        fixed (byte* p = buffer)
        {
            callBase = (long)p;
            return NtQuerySystemInformation(SystemProcessInformation, buffer, buffer.Length, out returned);
        }
    }

    /// <summary>
    /// Reads every process into a fresh list. The buffer is grown as needed and handed back by reference, so later
    /// calls can reuse it.
    /// </summary>
    public static unsafe List<Entry> Read(ref byte[] buffer)
    {
        if (!Environment.Is64BitProcess)
        {
            throw new PlatformNotSupportedException("The live monitor needs a 64-bit process.");
        }

        uint status;
        int  returned;
        long callBase;
        while ((status = Query(buffer, out returned, out callBase)) == STATUS_INFO_LENGTH_MISMATCH)
        {
            // Doubling alone can still fall short when the table is huge, and the reported size
            // alone races processes started meanwhile; the 64 KB slack covers that gap.
            buffer = new byte[Math.Max(buffer.Length * 2, returned + 64 * 1024)];
        }

        // Any status other than success or a size mismatch ends the read with no partial list.
        if (status != 0)
        {
            throw new System.ComponentModel.Win32Exception($"NtQuerySystemInformation failed: 0x{status:X8}");
        }

        var entries = new List<Entry>(1024);
        var span    = buffer.AsSpan(0, returned);

        // Pinning keeps the buffer from moving while the names are read from it.
        fixed (byte* @base = buffer)
        {
            var offset = 0;
            do
            {
                var entry = span[offset..];

                // Ids are stored as pointer-sized handles and truncated to int here.
                var pid = (int)BitConverter.ToInt64(entry.Slice(OffPid, 8));

                string name;
                var    nameLength = BitConverter.ToUInt16(entry.Slice(OffNameLen, 2));
                var    nameBuffer = BitConverter.ToInt64(entry.Slice(OffNameBuf, 8));
                if (nameLength == 0 || nameBuffer == 0)
                {
                    // Only pid 0 and the System process come back without an image name.
                    name = pid == 0 ? "Idle" : "System";
                }
                else
                {
                    // The name pointer is an absolute address into this same buffer as it lay
                    // during the call, so subtracting that base gives its offset; the bounds check
                    // keeps a stale pointer from reading outside the returned bytes.
                    var rel = nameBuffer - callBase;
                    // Length is in bytes of UTF-16, so 20 bytes gives 10 chars.
                    name = rel >= 0 && rel + nameLength <= returned ? new string((char*)(@base + rel), 0, nameLength / 2) : "?";

                    if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        name = name[..^4];
                    }
                }

                entries.Add(new Entry(
                    pid,
                    (int)BitConverter.ToInt64(entry.Slice(OffParent, 8)),
                    name,
                    BitConverter.ToInt64(entry.Slice(OffCreate, 8)),
                    BitConverter.ToInt64(entry.Slice(OffUser, 8)),
                    BitConverter.ToInt64(entry.Slice(OffKernel, 8)),
                    BitConverter.ToInt32(entry.Slice(OffThreads, 4)),
                    BitConverter.ToInt32(entry.Slice(OffHandles, 4)),
                    BitConverter.ToInt32(entry.Slice(OffSession, 4)),
                    BitConverter.ToInt64(entry.Slice(OffWorkingSet, 8)),
                    BitConverter.ToInt64(entry.Slice(OffPrivateWs, 8)),
                    BitConverter.ToUInt64(entry.Slice(OffReadXfer, 8)),
                    BitConverter.ToUInt64(entry.Slice(OffWriteXfer, 8))
                ));

                // Each entry holds the byte distance to the next one, and zero marks the last;
                // entries vary in size, so they can never be indexed directly.
                var next = BitConverter.ToInt32(entry.Slice(OffNext, 4));
                if (next == 0)
                {
                    break;
                }

                offset += next;
            }
            while (offset < returned);
        }

        return entries;
    }

    #endregion
}
