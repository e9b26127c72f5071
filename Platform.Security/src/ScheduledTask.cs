using Platform.Core.Monitoring;
using System.Linq;

namespace Platform.Security
{
	/// <summary>
	/// One scheduled task with the executable it launches and the verdicts on that executable.
	/// </summary>
	/// <param name="TaskPath">Scheduler task path (backslashes).</param>
	/// <param name="ActionPath">Executable the task launches, environment-expanded (may be empty).</param>
	/// <param name="Exists">The task is registered.</param>
	/// <param name="Enabled">The task is registered and not disabled.</param>
	/// <param name="Hidden">The Hidden flag is set.</param>
	/// <param name="Signature">Verdict on <see cref="ActionPath"/>.</param>
	/// <param name="Signer">Leaf-certificate subject (empty when not embedded-signed).</param>
	/// <param name="Tampered">Tamper verdict on the image.</param>
	/// <param name="MicrosoftSigned">
	/// True when <see cref="ActionPath"/> is signed by Microsoft.
	/// </param>
	/// <seealso href="https://learn.microsoft.com/windows/win32/taskschd/task-scheduler-start-page" />
	public sealed record ScheduledTaskSubject ( string TaskPath, string ActionPath, bool Exists, bool Enabled,
		bool Hidden, SignatureState Signature, string Signer, bool Tampered, bool MicrosoftSigned )
	{
		/// <summary>
		/// Task name — the last path component.
		/// </summary>
		public string Name => TaskPath.TrimEnd ('\\').Split ('\\').LastOrDefault () is {Length: > 0} tail ? tail : TaskPath;
	}

	/// <summary>
	/// One service — a data item, parallel to <see cref="ScheduledTaskSubject"/>, with its start
	/// type and the verdicts on its executable.
	/// </summary>
	/// <param name="Name">Service / driver key name.</param>
	/// <param name="DisplayName">Display name as registered.</param>
	/// <param name="BinaryPath">Executable path, from the ImagePath value.</param>
	/// <param name="Exists">The service or driver is registered.</param>
	/// <param name="StartType">Numeric start type (0 boot, 1 system, 2 automatic, 3 manual, 4 disabled).</param>
	/// <param name="Signature">Verdict on <see cref="BinaryPath"/>.</param>
	/// <param name="Signer">Leaf-certificate subject (empty when not embedded-signed).</param>
	/// <param name="Tampered">Tamper verdict on the image.</param>
	/// <param name="MicrosoftSigned">
	/// True when <see cref="BinaryPath"/> is signed by Microsoft.
	/// </param>
	/// <seealso href="https://learn.microsoft.com/windows/win32/services/service-control-manager" />
	public sealed record ServiceSubject ( string Name, string DisplayName, string BinaryPath, bool Exists,
		int StartType, SignatureState Signature, string Signer, bool Tampered, bool MicrosoftSigned )
	{
	}
}
