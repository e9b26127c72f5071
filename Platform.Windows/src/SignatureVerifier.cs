using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Platform.Windows;

using Platform.Core.Monitoring;

/// <summary>
/// Authenticode check of one file through wintrust <c>WinVerifyTrust</c>. A file without an
/// embedded signature is looked up in the system catalogs, which is how most Windows binaries are
/// signed. Revocation is not checked and no URL is fetched, so a check never waits on the network.
/// Holds no state, so one instance serves any number of threads.
/// </summary>
public sealed class SignatureVerifier
{
    /// <summary>
    /// This is the generic Authenticode verify action that WinVerifyTrust applies to both file and
    /// catalog subjects.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// These values come from wintrust.h. WinVerifyTrust reads them as raw numbers, so they must
    /// not change.
    /// </summary>
    private const uint WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0, WTD_CHOICE_FILE = 1, WTD_CHOICE_CATALOG = 2;
    private const uint WTD_STATEACTION_VERIFY = 1, WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_NONE = 0x10, WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;

    /// <summary>
    /// These are HRESULTs as WinVerifyTrust returns them, typed as signed ints; unchecked keeps the
    /// high bit.
    /// </summary>
    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
    private const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
    private const int TRUST_E_BAD_DIGEST = unchecked((int)0x80096010);

    public SignatureInfo Verify(string path)
    {
        // There is nothing to check, so the result is NotChecked. That differs from Unavailable,
        // which means a file that could not be read.
        if (string.IsNullOrWhiteSpace(path))
        {
            return SignatureInfo.NotChecked;
        }

        try
        {
            // A file that cannot be found or opened could not be checked, which must not read as
            // unsigned.
            if (!File.Exists(path))
            {
                return new SignatureInfo(SignatureState.Unavailable, null, false);
            }

            var (result, signer) = VerifyEmbedded(path);
            // 0 means the embedded signature verified.
            if (result == 0)
            {
                return new SignatureInfo(SignatureState.Valid, signer, false);
            }
            // The file's hash no longer matches its signature, so the file changed after it was
            // signed.
            if (result == TRUST_E_BAD_DIGEST)
            {
                return new SignatureInfo(SignatureState.Invalid, signer, false) { Tampered = true };
            }
            // These three codes mean there is no embedded signature, or the file type carries
            // none. Only they send the file on to the catalogs.
            if (result is not (TRUST_E_NOSIGNATURE or TRUST_E_SUBJECT_FORM_UNKNOWN or TRUST_E_PROVIDER_UNKNOWN))
            {
                // Expired, untrusted root, revoked, malformed signature…
                return new SignatureInfo(SignatureState.Invalid, signer, false);
            }

            // No embedded signature: a catalog may still vouch for the file's hash.
            var catalog = VerifyCatalog(path);
            // The last argument is true only for a verdict that came from a catalog.
            return catalog is null
                ? new SignatureInfo(SignatureState.Unsigned, null, false)
                : catalog.Value.Result == 0
                    ? new SignatureInfo(SignatureState.Valid, catalog.Value.Signer, true)
                    : new SignatureInfo(SignatureState.Invalid, catalog.Value.Signer, true);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or IOException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A missing wintrust.dll, an unreadable file or a malformed path all end as
            // Unavailable, never as Unsigned.
            return new SignatureInfo(SignatureState.Unavailable, null, false);
        }
    }

    private static unsafe (int Result, string? Signer) VerifyEmbedded(string path)
    {
        fixed (char* file = path)
        {
            // hFile stays zero, so wintrust opens the file by its path. cbStruct tells wintrust
            // which version of the struct it gets.
            var info = new WINTRUST_FILE_INFO { cbStruct = (uint)sizeof(WINTRUST_FILE_INFO), pcwszFilePath = file };
            return Run(WTD_CHOICE_FILE, &info);
        }
    }

    /// <summary>
    /// Hashes the file as the catalog database expects (SHA-256 first, then the SHA-1 of older
    /// catalogs) and verifies it against the first catalog that lists the hash. Null when no
    /// catalog does.
    /// </summary>
    private static unsafe (int Result, string? Signer)? VerifyCatalog(string path)
    {
        // One handle serves both hash passes. The share flags let the open succeed while another
        // process holds the file for writing or deletion.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        foreach (var algorithm in new[] { "SHA256", null })
        {
            // A failure at any step moves on to the next algorithm, and the finally blocks still
            // release what was acquired.
            if (!CryptCATAdminAcquireContext2(out var admin, IntPtr.Zero, algorithm, IntPtr.Zero, 0))
            {
                continue;
            }
            try
            {
                // This has room for any hash the catalog API returns. On return, hashLength holds
                // the real size: 32 bytes for SHA-256, 20 for SHA-1.
                var hash = new byte[64];
                uint hashLength = (uint)hash.Length;
                fixed (byte* h = hash)
                {
                    if (!CryptCATAdminCalcHashFromFileHandle2(admin, stream.SafeFileHandle, ref hashLength, h, 0))
                    {
                        continue;
                    }
                    var previous = IntPtr.Zero;
                    // previous starts at zero, which begins the enumeration. Only the first
                    // catalog that lists the hash is tried.
                    var catalogContext = CryptCATAdminEnumCatalogFromHash(admin, h, hashLength, 0, ref previous);
                    if (catalogContext == IntPtr.Zero)
                    {
                        continue;
                    }
                    try
                    {
                        var catalog = new CATALOG_INFO { cbStruct = (uint)sizeof(CATALOG_INFO) };
                        if (!CryptCATCatalogInfoFromContext(catalogContext, &catalog, 0))
                        {
                            continue;
                        }
                        // The member tag is the file hash as upper-case hex.
                        var tag = Convert.ToHexString(hash, 0, (int)hashLength);
                        fixed (char* member = path, tagText = tag)
                        {
                            // hCatAdmin hands wintrust the same context that found the catalog.
                            // The catalog path points into the local CATALOG_INFO, which stays
                            // alive until Run returns.
                            var info = new WINTRUST_CATALOG_INFO
                            {
                                cbStruct = (uint)sizeof(WINTRUST_CATALOG_INFO),
                                pcwszCatalogFilePath = catalog.wszCatalogFile,
                                pcwszMemberTag = tagText,
                                pcwszMemberFilePath = member,
                                pbCalculatedFileHash = h,
                                cbCalculatedFileHash = hashLength,
                                hCatAdmin = admin,
                            };
                            // Returning here still runs both finally blocks, releasing the catalog
                            // context before the admin context.
                            return Run(WTD_CHOICE_CATALOG, &info);
                        }
                    }
                    finally
                    {
                        CryptCATAdminReleaseCatalogContext(admin, catalogContext, 0);
                    }
                }
            }
            finally
            {
                CryptCATAdminReleaseContext(admin, 0);
            }
        }
        return null;
    }

    /// <summary>One verify call; the signer is read from the state data before it is closed.</summary>
    private static unsafe (int Result, string? Signer) Run(uint choice, void* subject)
    {
        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)sizeof(WINTRUST_DATA),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_NONE,
            dwUnionChoice = choice,
            pSubject = subject,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL,
        };
        // The GUID is copied to a local because the native call needs its address.
        var action = GenericVerifyV2;
        // A window handle of -1 tells WinVerifyTrust there is no interactive user, so it never
        // shows UI.
        var result = WinVerifyTrust(new IntPtr(-1), &action, &data);
        try
        {
            // A file with no signature has no signer to read.
            return (result, result is TRUST_E_NOSIGNATURE ? null : Signer(data.hWVTStateData));
        }
        finally
        {
            // Closing frees hWVTStateData. It runs even if Signer throws, and nothing reads the
            // state after it.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(new IntPtr(-1), &action, &data);
        }
    }

    /// <summary>The simple name of the leaf certificate of the first signer, or null.</summary>
    private static string? Signer(IntPtr state)
    {
        if (state == IntPtr.Zero)
        {
            return null;
        }
        // Each step can return zero. The chain stops at the first zero, and the result is then
        // null.
        var provider = WTHelperProvDataFromStateData(state);
        var signer = provider == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        var cert = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);
        if (cert == IntPtr.Zero)
        {
            return null;
        }
        // CRYPT_PROVIDER_CERT: a DWORD size, then the certificate context pointer at the next
        // pointer-aligned offset.
        var context = Marshal.ReadIntPtr(cert, IntPtr.Size);
        if (context == IntPtr.Zero)
        {
            return null;
        }
        using var certificate = new X509Certificate2(context);
        // false takes the subject's name, not the issuer's.
        var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        return string.IsNullOrEmpty(name) ? null : name;
    }

    #region Native

    /// <summary>
    /// Each struct must match its wintrust.h layout field for field. cbStruct is taken from sizeof,
    /// so a missing or extra field passes a wrong size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public char* pcwszFilePath;
        public IntPtr hFile;
        public Guid* pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public char* pcwszCatalogFilePath;
        public char* pcwszMemberTag;
        public char* pcwszMemberFilePath;
        public IntPtr hMemberFile;
        public byte* pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext;
        public IntPtr hCatAdmin;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct CATALOG_INFO
    {
        public uint cbStruct;
        /// <summary>
        /// This holds MAX_PATH characters, the size the API fills.
        /// </summary>
        public fixed char wszCatalogFile[260];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public void* pSubject;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll")]
    private static extern unsafe int WinVerifyTrust(IntPtr hwnd, Guid* action, WINTRUST_DATA* data);

    [DllImport("wintrust.dll")]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);

    [DllImport("wintrust.dll")]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider, uint signer, bool counterSigner, uint counterSignerIndex);

    [DllImport("wintrust.dll")]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint cert);

    /// <summary>
    /// Unicode marshals the algorithm name as a wide string. Null passes no name.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr subsystem, string? hashAlgorithm,
        IntPtr strongHashPolicy, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern unsafe bool CryptCATAdminCalcHashFromFileHandle2(IntPtr admin,
        Microsoft.Win32.SafeHandles.SafeFileHandle file, ref uint hashLength, byte* hash, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern unsafe IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr admin, byte* hash, uint hashLength,
        uint flags, ref IntPtr previous);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern unsafe bool CryptCATCatalogInfoFromContext(IntPtr catalog, CATALOG_INFO* info, uint flags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr admin, IntPtr catalog, uint flags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseContext(IntPtr admin, uint flags);

    #endregion
}
