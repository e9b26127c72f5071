namespace Platform.Windows;

using System.Runtime.InteropServices;
using System.Text;
using Platform.Core.Software;

/// <summary>The shared and per-user Start Menu Programs trees, for reading shortcut targets.</summary>
/// <remarks>Shortcuts are <c>.lnk</c> files under two fixed roots — <see cref="Roots"/> — never an
/// Add/Remove Programs key, so everything here is path-shaped: <see cref="IsStartMenuShortcut"/>
/// for writes (a migration may only delete what lives here) and <see cref="Target"/> plus
/// <see cref="ReadShortcuts"/> for reads. <see cref="Target"/> resolves a shortcut through the
/// COM shell-link interfaces alone (<c>IPersistFile.Load</c> + <c>IShellLinkW.GetPath</c>).</remarks>
public static partial class StartMenu
{
	/// <returns>Both Programs folders — all-users and the signed-in user's — that exist or not.</returns>
	public static IReadOnlyList<string> Roots =>
	[
		Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
		Environment.GetFolderPath(Environment.SpecialFolder.Programs),
	];

	/// <returns>Whether <paramref name="path"/> is a <c>.lnk</c> somewhere under a non-empty
	/// <see cref="Roots"/> folder after normalization — the guard that lets a migration delete a
	/// shortcut as evidence of a consumed name without ever being able to point outside the
	/// Start Menu.</returns>
	public static bool IsStartMenuShortcut(string path)
	{
		string full;
		try
		{
			full = Path.GetFullPath(path);
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
		{
			return false;
		}

		// A separator is appended to each root, so a sibling such as "Programs2" never counts as
		// being under "Programs". Empty roots are skipped because an empty prefix would match
		// everything.
		return full.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
			&& Roots.Any(r => r.Length > 0
				&& full.StartsWith(Path.GetFullPath(r).TrimEnd('\\') + Path.DirectorySeparatorChar,
					StringComparison.OrdinalIgnoreCase));
	}

	/// <returns>The full path the shortcut at <paramref name="lnk"/> points at, or null when the
	/// file is unreadable or has no target.</returns>
	public static string? Target(string lnk) => ShellLink.Target(lnk);

	/// <returns>Every <c>.lnk</c> under both roots, targets resolved concurrently (at most four at a
	/// time) — the matcher connects each to an application by path.</returns>
	public static IReadOnlyList<StartMenuShortcut> ReadShortcuts(CancellationToken ct)
	{
		var files = new List<string>();
		// Reparse points are not followed, which keeps junction loops and links out of the tree.
		// Folders that cannot be read are skipped rather than thrown on.
		var options = new EnumerationOptions
		{
			RecurseSubdirectories = true,
			IgnoreInaccessible = true,
			AttributesToSkip = FileAttributes.ReparsePoint,
		};
		foreach (var root in Roots.Where(Directory.Exists))
		{
			files.AddRange(Directory.EnumerateFiles(root, "*.lnk", options));
		}

		// Each Target call creates and releases its own shell-link object. At most four are
		// resolved at a time.
		return files.AsParallel()
			.WithDegreeOfParallelism(4)
			.WithCancellation(ct)
			.Select(f => new StartMenuShortcut(f, Path.GetFileNameWithoutExtension(f), Target(f)))
			.ToList();
	}

	private static partial class ShellLink
	{
		private const uint SLGP_RAWPATH = 4;
		private const uint STGM_READ = 0;

		/// <param name="lnk">The shortcut file.</param>
		/// <returns>The raw target path, or null when the shortcut cannot be read or loaded.</returns>
		public static string? Target(string lnk)
		{
			object? shellLink = null;
			try
			{
				// The object is released in finally whether or not Load or GetPath succeeds.
				shellLink = new CShellLink();
				((IPersistFile)shellLink).Load(lnk, STGM_READ);
				var buffer = new StringBuilder(1024);
				((IShellLinkW)shellLink).GetPath(buffer, buffer.Capacity, IntPtr.Zero, SLGP_RAWPATH);
				var target = buffer.ToString();
				// The raw path may still carry %variables%; they are expanded against this process's
				// environment so the result compares with resolved paths.
				return target.Length == 0 ? null
					: target.Contains('%') ? Environment.ExpandEnvironmentVariables(target) : target;
			}
			catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or FileNotFoundException
				or InvalidCastException)
			{
				return null;
			}
			finally
			{
				if (shellLink is not null)
				{
					Marshal.FinalReleaseComObject(shellLink);
				}
			}
		}

		/// <summary>The shell's ShellLink object (CLSID_ShellLink); created through COM, it answers
		/// both interfaces below.</summary>
		[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
		private class CShellLink
		{
		}

		/// <summary>IPersistFile up to Load — what opens the shortcut file before
		/// <c>IShellLinkW::GetPath</c> can read its stored path.</summary>
		[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000010B-0000-0000-C000-000000000046")]
		private interface IPersistFile
		{
			/// <summary>
			/// Declaration order must follow the COM vtable, so GetClassID and IsDirty stay
			/// declared ahead of Load even though they are never called.
			/// </summary>
			void GetClassID(out Guid pClassID);

			[PreserveSig]
			int IsDirty();

			void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
		}

		/// <summary>IShellLinkW — GetPath alone; no Resolve, which would search disk and display UI
		/// for a target that is absent.</summary>
		[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
		private interface IShellLinkW
		{
			/// <summary>
			/// GetPath sits in the first vtable slot after IUnknown. Any method added here must
			/// keep the interface's real order.
			/// </summary>
			void GetPath(
				[Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile,
				int cch,
				IntPtr pfd,
				uint fFlags);
		}
	}
}
