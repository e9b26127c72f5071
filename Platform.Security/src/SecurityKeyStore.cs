using System.Security.Cryptography;
using System.Text;

namespace Platform.Security;

/// <summary>
/// Keeps the reputation service's API key in the data folder, encrypted through an
/// <see cref="IKeyProtector"/>; by default Windows DPAPI for the current user, so only this
/// Windows account on this PC can read it back.
/// </summary>
public sealed class SecurityKeyStore
{
    private readonly string _path;
    private readonly IKeyProtector _protector;

    public SecurityKeyStore(string dataDirectory) : this(dataDirectory, new DpapiKeyProtector()) { }

    public SecurityKeyStore(string dataDirectory, IKeyProtector protector)
    {
        _path = Path.Combine(dataDirectory, "modules", "security-apikey.bin");
        _protector = protector;
    }

    /// <summary>The saved key; null when there is none or it cannot be read back.</summary>
    public string? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var key = Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(_path)));
            return LooksLikeKey(key) ? key : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Saves the key, trimmed. False, and nothing saved, unless it is 8 to 200 visible characters
    /// with no spaces. File and encryption failures are thrown.
    /// </summary>
    public bool Save(string? key)
    {
        key = key?.Trim();
        if (key is null || !LooksLikeKey(key)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllBytes(temp, _protector.Protect(Encoding.UTF8.GetBytes(key)));
        File.Move(temp, _path, overwrite: true);
        return true;
    }

    /// <summary>Forgets the saved key.</summary>
    public void Remove()
    {
        // File.Delete throws for a missing folder, so only a saved key is deleted.
        if (File.Exists(_path)) File.Delete(_path);
    }

    /// <summary>Whether a key is saved, and how it is kept.</summary>
    public string Describe() => File.Exists(_path)
        ? "An API key is saved, encrypted so that only your Windows account on this PC can read it."
        : "No API key is saved.";

    private static bool LooksLikeKey(string key)
        => key.Length is >= 8 and <= 200 && key.All(c => !char.IsWhiteSpace(c) && !char.IsControl(c));
}

/// <summary>Windows DPAPI, scoped to the current user.</summary>
public sealed class DpapiKeyProtector : IKeyProtector
{
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
