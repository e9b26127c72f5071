/*
 * These tests sign license payloads with an Ed25519 pair generated for each test instance, then
 * check them with LicenseKey.Check against that public key on a fixed date. A key is the prefix,
 * the base64url JSON payload, a dot, and the base64url signature of the exact payload bytes. The
 * cases separate a bad signature, an unrecognised prefix, malformed structure or content, another
 * product, expiry, and a missing public key.
 */
using System.Buffers.Text;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;
using Platform.Core.Licensing;

namespace Platform.Tests.Core;

/// <summary>Keys are signed with a pair made here; nothing is made for the embedded public key.</summary>
public class LicenseTests
{
    static readonly DateOnly Today = new(2026, 6, 1);
    readonly byte[] _secret = new byte[Ed25519.SecretKeySize];
    readonly byte[] _public = new byte[Ed25519.PublicKeySize];

    public LicenseTests()
    {
        Ed25519.GeneratePrivateKey(new SecureRandom(), _secret);
        Ed25519.GeneratePublicKey(_secret, 0, _public, 0);
    }

    string Key(string json)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        var sig = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(_secret, 0, payload, 0, payload.Length, sig, 0);
        // The signature covers the UTF-8 bytes of the JSON, not their encoded text.
        return LicenseKey.Prefix + Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(sig);
    }

    LicenseCheck Check(string? key) => LicenseKey.Check(key, _public, Today);

    [Fact]
    public void A_key_signed_by_the_matching_private_key_is_valid()
    {
        // Surrounding spaces are trimmed, and an expiry equal to Today is still valid.
        var r = Check("  " + Key("""{"p":"ANX","id":"ORD-1","plan":"Pro","seats":3,"exp":"2026-06-01"}""") + " ");
        Assert.Equal(LicenseResult.Valid, r.Result);
        Assert.Equal(new LicensePayload("ORD-1", "Pro", 3, Today), r.Payload);
    }

    [Theory]
    [InlineData("""{"p":"ANX","id":"1","plan":"Pro","exp":"2026-05-31"}""", LicenseResult.Expired)]
    [InlineData("""{"p":"XYZ","id":"1","plan":"Pro"}""", LicenseResult.OtherProduct)]
    [InlineData("""{"p":"ANX","id":"1","plan":"Pro","seats":0}""", LicenseResult.Malformed)]
    [InlineData("""{"p":"ANX","id":"1","plan":"Pro","exp":20260601}""", LicenseResult.Malformed)]
    [InlineData("""{"p":"ANX","id":"1","plan":"Pro","exp":"01/06/2026"}""", LicenseResult.Malformed)]
    [InlineData("""["ANX"]""", LicenseResult.Malformed)]
    public void Signed_payloads_are_judged_by_their_content(string json, LicenseResult expected)
        => Assert.Equal(expected, Check(Key(json)).Result);

    [Fact]
    public void Keys_that_do_not_verify_or_parse_are_rejected()
    {
        var good = Key("""{"p":"ANX","id":"1","plan":"Pro"}""");
        var other = Key("""{"p":"ANX","id":"2","plan":"Pro"}""");
        // The payload of one key with the signature of another.
        Assert.Equal(LicenseResult.BadSignature, Check(good.Split('.')[0] + "." + other.Split('.')[1]).Result);
        // Dropping the last four characters breaks the signature but leaves the structure intact.
        Assert.Equal(LicenseResult.BadSignature, Check(good[..^4]).Result);
        // Lower-casing changes the prefix, so the text is not recognised as a key for this product
        // at all.
        Assert.Equal(LicenseResult.NotThisProduct, Check(good.ToLowerInvariant()).Result);
        // A third dot-separated part makes the key Malformed.
        Assert.Equal(LicenseResult.Malformed, Check(good + ".x").Result);
        Assert.Equal(LicenseResult.Malformed, Check(null).Result);
        Assert.Equal(LicenseResult.NotConfigured, LicenseKey.Check(good, (byte[]?)null, Today).Result);
        // The embedded key never accepts a key made here.
        Assert.NotEqual(LicenseResult.Valid, LicenseKey.Check(good, Today).Result);
    }
}
