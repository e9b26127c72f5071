namespace Platform.Windows;

using System.Security;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using global::Windows.ApplicationModel;
using global::Windows.Management.Deployment;
using Platform.Core.Software;

/// <summary>Reads everything the machine claims is installed, every way Windows knows how.</summary>
public sealed class ApplicationDiscoveryService
{
	private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

	/// <returns>Desktop applications from the registries and the Windows Installer store, and optionally
	/// packaged Store applications, in one list.</returns>
	public async Task<DiscoveryResult> DiscoverAsync(bool includeSystemComponents, bool includeStore,
		CancellationToken ct)
	{
		// Once the registry passes are done, Start Menu shortcuts are read on their own task
		// alongside the Store pass.
		var desktop = await this.DiscoverDesktopAsync(includeSystemComponents, ct);
		// When the Store pass is not wanted, an already completed empty result stands in, so the
		// await and Combine below run the same way either way.
		var storeTask = includeStore ? this.DiscoverStoreAsync(includeSystemComponents, ct)
			: Task.FromResult(new DiscoveryResult(Array.Empty<InstalledApp>(), Array.Empty<string>()));
		var shortcutTask = this.ReadStartMenuAsync(ct);
		// Both tasks are started before either is awaited, so the Store pass and the shortcut read
		// overlap. A fault in either one surfaces here.
		var (store, shortcuts) = (await storeTask, await shortcutTask);
		return Combine(desktop, store, shortcuts);
	}

	/// <returns>Every <c>.lnk</c> under the shared and per-user Programs roots, with its target
	/// where the file can still be resolved.</returns>
	public Task<IReadOnlyList<StartMenuShortcut>> ReadStartMenuAsync(CancellationToken ct) =>
		Task.Run<IReadOnlyList<StartMenuShortcut>>(() =>
		{
			try
			{
				return StartMenu.ReadShortcuts(ct);
			}
			// A broken or unreachable shortcut tree takes the shortcut column with it, not discovery.
			catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or IOException)
			{
				return Array.Empty<StartMenuShortcut>();
			}
		}, ct);

	/// <returns>Both passes' applications in one list with each application's Start Menu shortcut
	/// attached, and every read failure from either pass.</returns>
	public static DiscoveryResult Combine(DiscoveryResult desktop, DiscoveryResult store,
		IReadOnlyList<StartMenuShortcut> shortcuts)
	{
		// Desktop and Store apps are merged as one list, so duplicates across the two passes
		// collapse before any shortcut is attached. File.Exists lets the matcher check candidate
		// paths on disk.
		var apps = StartMenuMatcher.Attach(AppRecordParser.Merge([.. desktop.Apps, .. store.Apps]), shortcuts, File.Exists);
		return new DiscoveryResult(apps, [.. desktop.SourceErrors, .. store.SourceErrors]);
	}

	/// <summary>The three classic places: HKLM 64-bit, HKLM 32-bit (WOW6432Node), HKCU.</summary>
	public Task<DiscoveryResult> DiscoverDesktopAsync(bool includeSystemComponents, CancellationToken ct)
	{
		return Task.Run(() =>
		{
			var apps = new List<InstalledApp>();
			var errors = new List<string>();
			// Compared ignoring case because Uninstall key names are checked against product codes
			// that Msi upper-cases.
			var registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			ReadArp(RegistryHive.LocalMachine, RegistryView.Registry64, AppSource.ArpMachine64, includeSystemComponents,
				apps, registered, errors);
			// On a 32-bit OS there is no separate 32-bit view, and this pass would only read the
			// same keys again.
			if (Environment.Is64BitOperatingSystem)
			{
				ReadArp(RegistryHive.LocalMachine, RegistryView.Registry32, AppSource.ArpMachine32, includeSystemComponents,
					apps, registered, errors);
			}

			ReadArp(RegistryHive.CurrentUser, RegistryView.Registry64, AppSource.ArpUser, includeSystemComponents,
				apps, registered, errors);
			ct.ThrowIfCancellationRequested();

			// Windows Installer products the three registry passes never saw: a product whose code
			// is not the name of an Uninstall key in any of them is listed from the installer's own
			// properties.
			try
			{
				apps.AddRange(Msi.HiddenProducts(registered, ct));
			}
			catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ExternalException)
			{
				errors.Add("Windows Installer: " + ex.Message);
			}

			ct.ThrowIfCancellationRequested();
			return new DiscoveryResult(AppRecordParser.Merge(apps), errors);
		}, ct);
	}

	/// <returns>Packaged Microsoft Store applications for the current user, resource and framework
	/// packages excluded. Packages are read concurrently.</returns>
	public Task<DiscoveryResult> DiscoverStoreAsync(bool includeSystemComponents, CancellationToken ct)
	{
		return Task.Run(() =>
		{
			var errors = new List<string>();
			try
			{
				return new DiscoveryResult(StorePackages(includeSystemComponents, ct), errors);
			}
			catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or TypeLoadException
				or InvalidCastException)
			{
				errors.Add("Store packages: " + ex.Message);
				return new DiscoveryResult(Array.Empty<InstalledApp>(), errors);
			}
		}, ct);
	}

	private static void ReadArp(RegistryHive hive, RegistryView view, AppSource source, bool includeSystem,
		List<InstalledApp> apps, HashSet<string> registered, List<string> errors)
	{
		try
		{
			using var root = RegistryKey.OpenBaseKey(hive, view);
			using var uninstall = root.OpenSubKey(UninstallPath);
			if (uninstall is null)
			{
				return;
			}

			foreach (var entryName in uninstall.GetSubKeyNames())
			{
				// The name is recorded before the key is opened. A key that then fails to read
				// still keeps its Windows Installer product out of HiddenProducts, and it is
				// reported below instead.
				registered.Add(entryName);
				try
				{
					using var key = uninstall.OpenSubKey(entryName);
					if (key is null)
					{
						continue;
					}

					// Value names are case-insensitive, as the registry treats them.
					// RegistryValueOptions.None expands REG_EXPAND_SZ values against this
					// process's environment.
					var values = key.GetValueNames().ToDictionary(
						name => name,
						name => key.GetValue(name, null, RegistryValueOptions.None),
						StringComparer.OrdinalIgnoreCase);
					if (AppRecordParser.FromUninstallKey(entryName, values, source, includeSystem) is { } app)
					{
						apps.Add(app);
					}
				}
				catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
				{
					// One unreadable entry is reported and the walk moves on to the next key.
					errors.Add($@"{hive}\{UninstallPath}\{entryName}: {ex.Message}");
				}
			}
		}
		catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
		{
			// A view that cannot be opened or enumerated is reported as a whole. Entries already
			// added from it stay in the list.
			errors.Add($"{hive} ({view}): {ex.Message}");
		}
	}

	/// <summary>
	/// The WinRT result is materialised first so PLINQ partitions a plain list. The degree is
	/// clamped to 2..8, so 1 core gives 2 and 16 cores give 8.
	/// </summary>
	private static IReadOnlyList<InstalledApp> StorePackages(bool includeSystem, CancellationToken ct) =>
		new PackageManager().FindPackagesForUserWithPackageTypes(string.Empty, PackageTypes.Main)
			.ToList()
			.AsParallel()
			.WithDegreeOfParallelism(Math.Clamp(Environment.ProcessorCount, 2, 8))
			.WithCancellation(ct)
			.Select(p => ReadPackage(p, includeSystem))
			.Where(a => a is not null)
			.Select(a => a!)
			.ToList();

	/// <returns>The package as an application, or null for framework and resource packages, for
	/// system-signed packages unless they are wanted, and for a package that cannot be read.</returns>
	private static InstalledApp? ReadPackage(Package p, bool includeSystem)
	{
		try
		{
			if (p.IsFramework || p.IsResourcePackage)
			{
				return null;
			}

			var isSystem = p.SignatureKind == PackageSignatureKind.System;
			if (isSystem && !includeSystem)
			{
				return null;
			}

			string name;
			try
			{
				// DisplayName can throw when its resource cannot be loaded, so the package
				// identity name is used instead.
				name = string.IsNullOrWhiteSpace(p.DisplayName) ? p.Id.Name : p.DisplayName;
			}
			catch (COMException)
			{
				name = p.Id.Name;
			}

			var version = p.Id.Version;
			string? location = null;
			try
			{
				location = p.InstalledPath;
			}
			catch (Exception ex) when (ex is COMException or FileNotFoundException)
			{
				// A package without a readable install folder is still listed.
			}

			// The "Store:" prefix keeps these ids apart from "Msi:" and registry ids.
			return new InstalledApp("Store:" + p.Id.FullName, name, SafePublisher(p),
				$"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}",
				p.InstalledDate.Year <= 1601 ? null : DateOnly.FromDateTime(p.InstalledDate.LocalDateTime),
				location, EstimatedSizeBytes: null, AppSource.Store, UninstallString: null, QuietUninstallString: null,
				MsiProductCode: null, IsSystemComponent: isSystem, PackageFullName: p.Id.FullName, null,
				FirstAumid(p), null);
		}
		catch (COMException)
		{
			// Any other COM failure drops just this package, so one bad package does not stop the
			// whole Store pass.
			return null;
		}
	}

	private static string? FirstAumid(Package p)
	{
		try
		{
			return p.GetAppListEntries().FirstOrDefault()?.AppUserModelId;
		}
		catch (Exception ex) when (ex is COMException or InvalidCastException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	private static string SafePublisher(Package p)
	{
		try
		{
			return string.IsNullOrWhiteSpace(p.PublisherDisplayName) ? p.Id.Publisher : p.PublisherDisplayName;
		}
		catch (COMException)
		{
			return p.Id.Publisher;
		}
	}
}
