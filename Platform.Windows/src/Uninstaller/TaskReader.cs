namespace Platform.Windows.Uninstaller;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Scheduled tasks that start a program, read through the Task Scheduler's COM service
/// (<c>Schedule.Service</c>), hidden tasks included. Folders and tasks this account cannot read
/// are skipped.
/// </summary>
public static class TaskReader
{
    private const int TaskEnumHidden = 1;
    private const int TaskActionExec = 0;

    /// <returns>One row per exec action: the task's path and the program with its arguments;
    /// empty when the Task Scheduler cannot be reached.</returns>
    public static IReadOnlyList<(string Name, string Command)> Read()
    {
        var result = new List<(string Name, string Command)>();
        var type = Type.GetTypeFromProgID("Schedule.Service");
        if (type is null) return result;
        dynamic? service = null;
        try
        {
            service = Activator.CreateInstance(type)!;
            service.Connect();
            Walk(service.GetFolder("\\"), result);
        }
        catch (Exception ex) when (Com(ex)) { }
        finally
        {
            if (service is not null) Marshal.FinalReleaseComObject(service);
        }
        return result;
    }

    private static void Walk(dynamic folder, List<(string Name, string Command)> result)
    {
        try
        {
            foreach (dynamic task in (System.Collections.IEnumerable)folder.GetTasks(TaskEnumHidden))
            {
                try
                {
                    string path = task.Path;
                    foreach (dynamic action in (System.Collections.IEnumerable)task.Definition.Actions)
                    {
                        if ((int)action.Type != TaskActionExec) continue;
                        string program = action.Path ?? "";
                        string arguments = action.Arguments ?? "";
                        if (program.Length == 0) continue;
                        // A program path with spaces is quoted so the command reads back as
                        // program plus arguments.
                        var command = program.Contains(' ') && !program.StartsWith('"') ? $"\"{program}\"" : program;
                        result.Add((path, arguments.Length > 0 ? command + " " + arguments : command));
                    }
                }
                catch (Exception ex) when (Com(ex)) { }
            }
        }
        catch (Exception ex) when (Com(ex)) { }

        // Subfolders are walked even when this folder's tasks were refused.
        try
        {
            foreach (dynamic sub in (System.Collections.IEnumerable)folder.GetFolders(0))
                Walk(sub, result);
        }
        catch (Exception ex) when (Com(ex)) { }
    }

    private static bool Com(Exception ex) =>
        ex is COMException or UnauthorizedAccessException or InvalidCastException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException;
}
