using System.Management;
using System.Text;

using Platform.Broker.Contracts;

namespace Platform.Broker;

/// <summary>System Restore through WMI (root\default, class SystemRestore).</summary>
internal static class RestorePoints
{
    /// <summary>RestorePointType 12 is "modify settings", EventType 100 "begin system change".</summary>
    public static BrokerResponse Create(string description)
    {
        // The class is read from the local machine's root\default namespace; the third argument
        // passes no extra options.
        using var restore = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
        using var input = restore.GetMethodParameters("CreateRestorePoint");
        input["Description"] = description;
        input["RestorePointType"] = 12u;
        input["EventType"] = 100u;
        using var result = restore.InvokeMethod("CreateRestorePoint", input, null);
        // ReturnValue is an unsigned 32-bit value. The unchecked cast keeps every bit, so
        // 0x80000000 becomes int.MinValue but still prints as 0x80000000 through X8.
        var code = unchecked((int)Convert.ToUInt32(result["ReturnValue"]));
        return code == 0
            ? new BrokerResponse(true, 0, "", "", 0d)
            : new BrokerResponse(false, code, "",
                $"Windows did not create the restore point (error 0x{code:X8}). System Restore may be turned off for the system drive.", 0d);
    }

    /// <summary>One line per point: sequence number, creation time, description.</summary>
    public static BrokerResponse List()
    {
        using var searcher = new ManagementObjectSearcher(@"root\default", "SELECT SequenceNumber, CreationTime, Description FROM SystemRestore");
        using var points = searcher.Get();
        var lines = new StringBuilder();
        foreach (var point in points)
        {
            // Each object from the collection is disposed once its line is written.
            using (point)
            {
                // CreationTime arrives as a WMI (DMTF) datetime string, not a DateTime.
                var created = ManagementDateTimeConverter.ToDateTime((string)point["CreationTime"]);
                lines.AppendLine($"{point["SequenceNumber"]}\t{created:yyyy-MM-dd HH:mm}\t{point["Description"]}");
            }
        }
        // With no restore points this is a success with empty text.
        return new BrokerResponse(true, 0, lines.ToString(), "", 0d);
    }
}
