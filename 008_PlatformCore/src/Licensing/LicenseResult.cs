namespace Platform.Core.Licensing;

/// <summary>
/// The closed set of license outcomes.
/// </summary>
public enum LicenseResult
{
    /// <summary>Signature good, right product, not expired.</summary>
    Valid,

    /// <summary>The license file is absent.</summary>
    NotConfigured,

    /// <summary>The file names another product.</summary>
    NotThisProduct,

    /// <summary>Not in the expected shape at all.</summary>
    Malformed,

    /// <summary>Readable but does not verify against the shipped key.</summary>
    BadSignature,

    /// <summary>Valid, but for another product or license type.</summary>
    OtherProduct,

    /// <summary>Valid licence, past its expiry date.</summary>
    Expired,
}
