using Platform.Core.Monitoring;
using Platform.Windows;

namespace Platform.Security;

/// <summary>
/// Caps how many files one reader signature-checks in a run. Files under the Windows folder do not
/// count against the cap: they are most of a machine's services and tasks, and spending the cap on
/// them would leave the other programs, the ones worth a look, unchecked.
/// </summary>
public sealed class SignatureBudget(SignatureVerifier verifier, string windowsDir, int max)
{
    private readonly string _windows = windowsDir.TrimEnd('\\') + "\\";
    private int _used;

    /// <summary>How many files were left unchecked because the cap was reached.</summary>
    public int Skipped { get; private set; }

    /// <summary>The file's signature, or <see cref="SignatureInfo.NotChecked"/> once the cap is reached.</summary>
    public SignatureInfo Check(string path)
    {
        var counts = !path.StartsWith(_windows, StringComparison.OrdinalIgnoreCase);
        if (counts && _used >= max)
        {
            Skipped++;
            return SignatureInfo.NotChecked;
        }
        if (counts)
        {
            _used++;
        }
        return verifier.Verify(path);
    }
}
