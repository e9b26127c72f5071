/*
 * Lists Windows Installer products that no Uninstall registry key describes. It walks the product
 * index from zero until Windows Installer reports no more items, skips any product code in the
 * caller's set of key names, and reads each remaining product's properties. Each property is read
 * with a length query followed by a read into a buffer of that size.
 */
namespace Platform.Windows;

using System.Runtime.InteropServices;
using System.Text;
using Platform.Core.Software;

/// <summary>Windows Installer property reads the registry walk does not cover.</summary>
internal static class Msi
{
	private const uint ErrorSuccess = 0;
	private const uint ErrorNoMoreItems = 259;
	private const uint ErrorMoreData = 234;

	[DllImport("msi.dll", EntryPoint = "MsiEnumProducts", CharSet = CharSet.Unicode)]
	private static extern uint MsiEnumProducts(uint iProductIndex, StringBuilder lpProductBuf);

	[DllImport("msi.dll", EntryPoint = "MsiGetProductInfo", CharSet = CharSet.Unicode)]
	private static extern uint MsiGetProductInfo(string product, string property, StringBuilder? value, ref uint len);

	/// <summary>Every installed product with a name whose code is not already a known uninstall key.
	/// The product code is carried as the application's product code.</summary>
	public static IEnumerable<InstalledApp> HiddenProducts(HashSet<string> known, CancellationToken ct)
	{
		var found = new List<InstalledApp>();
		// A braced product code is 38 characters (32 hex digits, 4 hyphens, 2 braces), plus one
		// for the terminating null, giving 39.
		var code = new StringBuilder(39);
		for (uint i = 0; ; i++)
		{
			ct.ThrowIfCancellationRequested();
			code.Clear();
			var rc = MsiEnumProducts(i, code);
			if (rc == ErrorNoMoreItems)
			{
				break;
			}

			// Any other return code ends the walk with an exception, which drops the products
			// already found in this call.
			if (rc != ErrorSuccess)
			{
				throw new ExternalException($"MsiEnumProducts returned {rc}", (int)rc);
			}

			var guid = code.ToString().ToUpperInvariant();
			if (known.Contains(guid))
			{
				continue;
			}

			var name = Info(guid, "ProductName");
			// A product without a readable name is left out.
			if (string.IsNullOrWhiteSpace(name))
			{
				continue;
			}

			found.Add(new InstalledApp("Msi:" + guid, name, Info(guid, "Publisher"), Info(guid, "VersionString"),
				AppRecordParser.ParseInstallDate(Info(guid, "InstallDate")), Info(guid, "InstallLocation"),
				EstimatedSizeBytes: null, AppSource.MsiHidden, UninstallString: null, QuietUninstallString: null,
				MsiProductCode: guid, IsSystemComponent: false, PackageFullName: null, null, null, null));
		}

		return found;
	}

	private static string? Info(string code, string prop)
	{
		uint size = 0;
		// With a null buffer the call reports the value's length in characters, excluding the
		// null; for a 5-character value, size becomes 6.
		var rc = MsiGetProductInfo(code, prop, null, ref size);
		switch (rc)
		{
			case ErrorSuccess or ErrorMoreData:
				size++; // Room for the terminating null.
				var value = new StringBuilder((int)size);
				return MsiGetProductInfo(code, prop, value, ref size) == ErrorSuccess ? value.ToString() : null;
			default:
				return null;
		}
	}
}
