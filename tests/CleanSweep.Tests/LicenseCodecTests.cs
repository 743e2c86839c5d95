/*
 * Checks that keys from LicenseCodec.Encode decode back to the same fields, and that TryDecode or
 * TryValidate refuses keys that were altered, made by a different signer, made for another
 * product, expired or malformed. Each signing test makes a fresh P-256 ECDsa signer and passes its
 * public key as PEM to the decode or validate call. One test leaves the PEM argument out and
 * expects that signer's key to be refused.
 */
using System.Security.Cryptography;
using CalviRa.Licensing;

namespace CleanSweep.Tests;

// Keys are signed with a key pair each test makes; it is only ever passed as publicKeyPem.
public class LicenseCodecTests
{
    /// <summary>
    /// Shared license the tests change with 'with', which gives a copy and leaves this one as it
    /// is. Its expiry day is the one IsExpired is checked against at the end of the file.
    /// </summary>
    private static readonly LicenseInfo Info = new(LicenseProduct.PcOptimizer, 2, 3, new(2026, 2, 1), new(2027, 2, 1), 123456);

    [Fact]
    public void A_signed_key_decodes_to_the_same_fields()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = LicenseCodec.Encode(Info, signer);
        // The key is decoded in lower case, so TryDecode must accept either letter case. The error
        // is the assertion message, so a failure shows TryDecode's reason.
        Assert.True(LicenseCodec.TryDecode(key.ToLowerInvariant(), out var info, out var error, signer.ExportSubjectPublicKeyInfoPem()), error);
        Assert.Equal(Info, info);
    }

    [Fact]
    public void A_key_with_one_character_changed_is_not_valid()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = LicenseCodec.Encode(Info, signer).ToCharArray();
        // Picks the middle character. A dash there is a group separator, so the next character is
        // used to make sure the encoded data itself changes.
        var i = key.Length / 2;
        if (key[i] == '-') i++;
        // The swap always gives a different character: an 'A' becomes 'B' and anything else
        // becomes 'A'.
        key[i] = key[i] == 'A' ? 'B' : 'A';
        Assert.False(LicenseCodec.TryDecode(new string(key), out _, out var error, signer.ExportSubjectPublicKeyInfoPem()));
        Assert.Equal("That license key is not valid.", error);
    }

    [Fact]
    public void The_shipped_public_key_refuses_a_key_signed_elsewhere()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // No PEM argument is passed, and a key from this freshly made signer must not validate
        // without it.
        Assert.False(LicenseCodec.TryValidate(LicenseCodec.Encode(Info, signer), LicenseProduct.PcOptimizer, out _, out var error));
        Assert.Equal("That license key is not valid.", error);
    }

    [Fact]
    public void TryValidate_refuses_a_key_for_the_other_product_and_an_expired_key()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = signer.ExportSubjectPublicKeyInfoPem();
        // The same signer and PEM are used, so this key would otherwise pass, and the refusal
        // comes from the product check. On failure the info comes back null.
        var other = LicenseCodec.Encode(Info with { Product = LicenseProduct.DataRecovery }, signer);
        Assert.False(LicenseCodec.TryValidate(other, LicenseProduct.PcOptimizer, out var info, out var error, pem));
        Assert.Null(info);
        Assert.Equal("This key is for CalviRa Data Recovery, not PC Optimizer.", error);

        // Issued is moved earlier so it stays before the new expiry, which is a day already past
        // when the test runs.
        var expired = LicenseCodec.Encode(Info with { Issued = new(2026, 1, 2), Expires = new(2026, 2, 1) }, signer);
        Assert.False(LicenseCodec.TryValidate(expired, LicenseProduct.PcOptimizer, out info, out error, pem));
        Assert.StartsWith("This license expired on", error);
        // A key with no expiry validates.
        Assert.True(LicenseCodec.TryValidate(LicenseCodec.Encode(Info with { Expires = null }, signer), LicenseProduct.PcOptimizer, out _, out _, pem));
    }

    [Theory]
    [InlineData("", "start with CMPC-")]
    [InlineData("CMPC-12345", "incomplete or mistyped")]
    public void Malformed_keys_are_refused_with_their_reason(string key, string reason)
    {
        // No PEM is given: these keys are refused for their format, with a reason naming the
        // expected prefix or an incomplete key.
        Assert.False(LicenseCodec.TryDecode(key, out _, out var error));
        Assert.Contains(reason, error);
    }

    [Fact]
    public void A_licence_counts_on_its_expiry_day_and_never_expires_without_one()
    {
        // The expiry day itself still counts as valid, the day after does not, and a null Expires
        // never expires, even at DateOnly.MaxValue.
        Assert.False(Info.IsExpired(new(2027, 2, 1)));
        Assert.True(Info.IsExpired(new(2027, 2, 2)));
        Assert.False((Info with { Expires = null }).IsExpired(DateOnly.MaxValue));
    }
}
