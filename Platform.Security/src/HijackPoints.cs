using System.Collections.Generic;

namespace Platform.Security
{
	/// <summary>
	/// One IFEO entry: which image the redirect targets and the command Windows substitutes.
	/// </summary>
	/// <param name="Target">Image the redirect keys on (e.g. <c>taskmgr.exe</c>).</param>
	/// <param name="Command">The redirect (e.g. <c>notepad.exe</c>, or a debugger path).</param>
	public sealed record IfeoEntry ( string Target, string Command );

	/// <summary>
	/// Persistence points read from the registry: Winlogon <c>Shell</c>/<c>Userinit</c>, IFEO
	/// redirects, and AppInit.
	/// </summary>
	/// <param name="ShellMachine">Winlogon <c>Shell</c> from HKLM.</param>
	/// <param name="ShellUser">Winlogon <c>Shell</c> from HKCU.</param>
	/// <param name="UserinitMachine">Winlogon <c>Userinit</c> from HKLM.</param>
	/// <param name="UserinitUser">Winlogon <c>Userinit</c> from HKCU.</param>
	/// <param name="Debuggers">IFEO <c>Debugger</c> redirects.</param>
	/// <param name="AppInitEnabled">AppInit_DLLs load enabled (<c>LoadAppInit_DLLs</c>).</param>
	/// <param name="AppInitDlls">AppInit_DLLs value.</param>
	/// <param name="SilentExitMonitors">IFEO silent-process-exit monitors on executables.</param>
	public sealed record HijackPoints ( string ShellMachine, string ShellUser,
		string UserinitMachine, string UserinitUser, IReadOnlyList<IfeoEntry> Debuggers,
		bool AppInitEnabled, string AppInitDlls, IReadOnlyList<IfeoEntry> SilentExitMonitors )
	{
	}
}
