/*
 * Checks rules that need no folder: the counter-mode transform against a published vector and
 * across arbitrary piece sizes, password rating and generation, and license keys signed and read
 * with ECDSA P-256 keys.
 */
using System.Security.Cryptography;
using Xunit;

namespace Ixvalio.MediaEncryptor.Core.Tests;

/// <summary>The rules the jobs rest on that need no library folder.</summary>
public sealed class RuleTests
{
    [Fact]
    public void AesCtrMatchesTheStandardAtAnyOffset()
    {
        // NIST SP 800-38A, F.5.5 CTR-AES256.Encrypt; its counter carries into the byte before the last.
        using AesCtr ctr = new(
            Convert.FromHexString("603deb1015ca71be2b73aef0857d77811f352c073b6108d72d9810a30914dff4"),
            Convert.FromHexString("f0f1f2f3f4f5f6f7f8f9fafbfcfdfeff"));
        byte[] data = Convert.FromHexString("6bc1bee22e409f96e93d7e117393172aae2d8a571e03ac9c9eb76fac45af8e51"
            + "30c81c46a35ce411e5fbc1191a0a52eff69f2445df4f9b17ad2b417be66c3710");
        ctr.Transform(0, data);
        Assert.Equal(Convert.FromHexString("601ec313775789a5b7a7f504bbf3d228f443e3ca4d62b59aca84e990cacaf5c5"
            + "2b0930daa23de94ce87017ba2d84988ddfc9c58db67aada613c2dd08457941a6"), data);

        // Transforming 200,000 zero bytes in one call gives the raw keystream.
        byte[] whole = new byte[200_000];
        ctr.Transform(0, whole);
        // Steps of 7 and 70,001 start most pieces inside a 16-byte AES block, so equality shows
        // the transform can begin at any offset.
        foreach (int step in new[] { 7, 70_001 })
        {
            byte[] pieces = new byte[whole.Length];
            for (int at = 0; at < pieces.Length; at += step)
                ctr.Transform(at, pieces.AsSpan(at, Math.Min(step, pieces.Length - at)));
            Assert.Equal(whole, pieces);
        }
    }

    /// <summary>
    /// A short mixed password and a long run of one letter both rate Weak, while eight accented
    /// letters reach Medium.
    /// </summary>
    [Theory]
    [InlineData("Ab1!x", PasswordStrength.Weak)]
    [InlineData("aaaaaaaaaaaaaaaaaaaa", PasswordStrength.Weak)]
    [InlineData("Tr0ub4dor&3", PasswordStrength.Medium)]
    [InlineData("äöüßéèêë", PasswordStrength.Medium)]
    public void RateWeighsLengthAlphabetAndRepeats(string password, PasswordStrength expected) =>
        Assert.Equal(expected, PasswordAdvisor.Rate(password));

    [Fact]
    public void GeneratedPasswordsAreGoodAndEachNew()
    {
        string password = PasswordAdvisor.Generate();

        // Five hyphen-joined groups of four, drawn from an alphabet without 0, 1, I, O, l and o.
        Assert.Matches("^[a-kmnp-zA-HJ-NP-Z2-9]{4}(-[a-kmnp-zA-HJ-NP-Z2-9]{4}){4}$", password);
        Assert.Equal(PasswordStrength.Good, PasswordAdvisor.Rate(password));
        Assert.NotEqual(password, PasswordAdvisor.Generate());
    }

    [Fact]
    public void LicenseKeyReadsOnlyAsSignedByItsOwnKey()
    {
        using ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256), other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        DateOnly last = new(2030, 1, 31);
        string key = LicenseKey.Create("order-1", signer, last);

        // A line break and a space inserted after 40 characters still read, so whitespace inside a
        // key is skipped.
        Assert.True(LicenseKey.TryRead(key[..40] + "\r\n " + key[40..], signer, out DateOnly? day));
        Assert.Equal(last, day);
        // A key created without a date reads back with a null day.
        Assert.True(LicenseKey.TryRead(LicenseKey.Create("order-2", signer), signer, out day));
        Assert.Null(day);

        // Changing a single character makes the signature check fail.
        string forged = key[..25] + (key[25] == 'A' ? 'B' : 'A') + key[26..];
        Assert.False(LicenseKey.TryRead(forged, signer, out _));
        // A key signed by one key pair does not read under another.
        Assert.False(LicenseKey.TryRead(key, other, out _));
        Assert.False(LicenseKey.TryRead("not a key", signer, out _));
    }
}
