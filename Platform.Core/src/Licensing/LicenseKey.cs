using System.Buffers;
using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Platform.Core.Licensing;

/// <summary>
/// The validation result for one key, explicit about which kind of rejection
/// happened instead of collapsing everything into "invalid".
/// </summary>
public enum LicenseResult
{
    Valid,
    /// <summary>No key has been embedded in this build - licensing is off entirely.</summary>
    NotConfigured,
    /// <summary>Not an Argus Nexus key at all (wrong prefix).</summary>
    NotThisProduct,
    /// <summary>Looks like an Argus Nexus key but names a different product code.</summary>
    OtherProduct,
    /// <summary>The signature does not verify against the embedded key.</summary>
    BadSignature,
    /// <summary>The signature verifies but the licence date has passed.</summary>
    Expired,
    /// <summary>The string does not decode to a well-formed payload.</summary>
    Malformed,
}

/// <summary>
/// A verified licence payload. <see cref="Expires"/> is the last day of service.
/// </summary>
public sealed record LicensePayload(string OrderId, string Plan, int Seats, DateOnly? Expires);

public sealed record LicenseCheck(LicenseResult Result, LicensePayload? Payload)
{
    public bool Ok => Result == LicenseResult.Valid;

    public string Message => Result switch
    {
        LicenseResult.Valid => "The key is valid.",
        LicenseResult.NotConfigured => "Licence keys are not switched on in this build.",
        LicenseResult.NotThisProduct => "This is not an Argus Nexus key.",
        LicenseResult.OtherProduct => "This key is for another product.",
        LicenseResult.Expired => "This key has expired.",
        LicenseResult.BadSignature => "The key is not genuine or was typed incorrectly.",
        _ => "The key is incomplete or damaged.",
    };
}

/// <summary>
/// Ed25519 licence-key validation over BouncyCastle. Keys are verified offline
/// against the embedded public key.
/// </summary>
public static class LicenseKey
{
    public const string ProductName = "Argus Nexus";

    /// <summary>
    /// The licence-system id.
    /// </summary>
    public const string ProductId = "argus";

    /// <summary>
    /// The product code carried in the signed payload, so a key for another
    /// product cannot unlock this one.
    /// </summary>
    public const string ProductCode = "ANX";

    public const string Prefix = "ARGUS-";

    /// <summary>
    /// The embedded Ed25519 public key, unpadded base64url.
    /// </summary>
    public const string EmbeddedPublicKey = "L5lU6wU6DF__s2IJqjSHrIdf4pJL3Oe2AmnVlZqiJFg";

    // Defensive bounds
    private const int MaxKeyLength = 2048;
    private const int MaxSeats = 100_000;

    /// <summary>
    /// Validates a typed licence key against the embedded public key and, where
    /// valid, extracts its payload. <c>exp</c> means "last day of service", so a
    /// key expires only once <paramref name="todayUtc"/> is past it.
    /// </summary>
    public static LicenseCheck Check(string? key, DateOnly todayUtc)
        => Check(key, DecodePublicKey(EmbeddedPublicKey), todayUtc);

    /// <summary>Test seam: validate against an explicit public key.</summary>
    public static LicenseCheck Check(string? key, byte[]? publicKey, DateOnly todayUtc)
    {
        // Any key other than 32 bytes, including null from a failed decode, switches licensing off
        // rather than rejecting the key.
        if (publicKey is not { Length: 32 })
            return Fail(LicenseResult.NotConfigured);

        // Only the surrounding whitespace is removed; the prefix and the body are case-sensitive.
        key = key?.Trim();
        if (string.IsNullOrEmpty(key) || key.Length > MaxKeyLength)
            return Fail(LicenseResult.Malformed);

        // The prefix names the product BEFORE any byte is decoded, so a key for
        // another product is identified as such rather than as a bad signature.
        if (!key.StartsWith(Prefix, StringComparison.Ordinal))
            return Fail(LicenseResult.NotThisProduct);

        // The expected form is prefix, then payload, a dot, and the signature. An extra or missing
        // dot is malformed.
        var parts = key[Prefix.Length..].Split('.');
        if (parts.Length != 2)
            return Fail(LicenseResult.Malformed);

        if (!TryDecode(parts[0], out var payloadBytes) || payloadBytes.Length == 0)
            return Fail(LicenseResult.Malformed);
        // A signature that decodes to the wrong length is reported as not genuine rather than as
        // malformed.
        if (!TryDecode(parts[1], out var signature) || signature.Length != Ed25519.SignatureSize)
            return Fail(LicenseResult.BadSignature);

        // Verification covers the payload BYTES exactly as they arrived, before
        // any interpretation - so nothing parsed from them below can weaken it.
        bool valid;
        try
        {
            // Verifies the raw payload bytes, so re-encoding the same JSON differently would make
            // the signature fail.
            valid = Ed25519.Verify(signature, 0, publicKey, 0, payloadBytes, 0, payloadBytes.Length);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            valid = false;
        }
        if (!valid)
            return Fail(LicenseResult.BadSignature);

        // These are only read after a successful parse; every path that fails to parse returns
        // early.
        string? product, id, plan, expRaw;
        int seats;
        try
        {
            using var doc = JsonDocument.Parse(payloadBytes);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Fail(LicenseResult.Malformed);

            product = Text(root, "p");
            id = Text(root, "id");
            plan = Text(root, "plan");
            expRaw = Text(root, "exp");
            // A missing seats value, or one that is not a whole number, defaults to 1; a value too
            // large for an int also falls back to 1 instead of failing.
            seats = root.TryGetProperty("seats", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var n) ? n : 1;

            // exp may be missing, null or a string. Any other type is rejected here, since Text
            // would otherwise quietly treat it as no expiry.
            if (root.TryGetProperty("exp", out var expProp)
                && expProp.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                return Fail(LicenseResult.Malformed);
        }
        catch (JsonException)
        {
            return Fail(LicenseResult.Malformed);
        }

        // Product comes from the SIGNED envelope, never from the "ARGUS-" prefix -
        // which could be typed or re-joined independently of the payload.
        if (!string.Equals(product, ProductCode, StringComparison.Ordinal))
            return Fail(LicenseResult.OtherProduct);

        // Bounds the seat count to 1 through MaxSeats; zero and negative counts are rejected.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(plan) || seats < 1 || seats > MaxSeats)
            return Fail(LicenseResult.Malformed);

        DateOnly? expires = null;
        if (expRaw is not null)
        {
            // Only the exact form yyyy-MM-dd is accepted, parsed the same way on every culture.
            if (!DateOnly.TryParseExact(expRaw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var parsed))
                return Fail(LicenseResult.Malformed);
            expires = parsed;
        }

        // The payload is also returned when the key has expired, so the caller can show which
        // licence lapsed.
        var payload = new LicensePayload(id, plan, seats, expires);

        // `exp` is the last day of service, so ON exp the key still works.
        return expires is { } at && at < todayUtc
            ? new LicenseCheck(LicenseResult.Expired, payload)
            : new LicenseCheck(LicenseResult.Valid, payload);
    }

    /// <summary>Decodes the embedded public key, or <c>null</c> if absent/corrupt.</summary>
    public static byte[]? DecodePublicKey(string? base64Url)
        => !string.IsNullOrWhiteSpace(base64Url)
           && TryDecode(base64Url.Trim(), out var bytes)
           && bytes.Length == 32
            ? bytes
            : null;

    private static LicenseCheck Fail(LicenseResult r) => new(r, null);

    private static string? Text(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Unpadded base64url decode with a strict alphabet check.</summary>
    private static bool TryDecode(string text, out byte[] bytes)
    {
        // Characters outside A-Z, a-z, 0-9, - and _ are refused before decoding, so padding,
        // whitespace and the standard base64 + and / all fail.
        bytes = Array.Empty<byte>();
        foreach (var c in text)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')
                return false;
        }
        // An empty segment fails here, so a key with nothing after the dot is rejected.
        if (text.Length == 0)
            return false;
        try
        {
            bytes = Base64Url.DecodeFromChars(text.AsSpan());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
