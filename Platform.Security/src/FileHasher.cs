using System.Security.Cryptography;

namespace Platform.Security;

/// <summary>The SHA-256 of a file's bytes, as the reputation services index files.</summary>
public static class FileHasher
{
    /// <summary>Files larger than this are not hashed.</summary>
    public const long MaxBytes = 512L * 1024 * 1024;

    /// <summary>Lower-case hex SHA-256; null when the file cannot be read or is larger than <see cref="MaxBytes"/>.</summary>
    public static string? Sha256File(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return stream.Length > MaxBytes ? null : Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
