/*
 * Certificate tokens: signed facts that a verifier holding the public key can check and read back,
 * and the link and serial hash printed with them.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using DiskGuard.Core.Certificates;
using Xunit;

namespace DiskGuard.Tests;

public class CoreCertificateTests
{
    /// <summary>
    /// BytesWritten at UInt128.MaxValue and an Issued time with a +1 h offset test that values
    /// beyond the long range and non-UTC offsets survive the token's JSON.
    /// </summary>
    private static readonly CertificateFacts Facts = new()
    {
        Number = "DG-20260101-ABCD-1234",
        Issued = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.FromHours(1)),
        Model = "Samsung SSD 980 PRO 1TB",
        CapacityBytes = 1_000_204_886_016,
        PowerOnHours = 2000,
        BytesWritten = UInt128.MaxValue,
        Score = 98,
        Status = "Good",
        Certified = true,
        SerialHash = CertificateToken.SerialHash("S1", "DG-20260101-ABCD-1234"),
    };

    [Fact]
    public void Token_IsVerifiableWithThePublicKeyAndCarriesTheFacts()
    {
        // The verifier holds only the public key, imported from the SubjectPublicKeyInfo export,
        // so a passing check shows a token can be verified without the private key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var verifier = ECDsa.Create();
        verifier.ImportSubjectPublicKeyInfo(key.ExportSubjectPublicKeyInfo(), out _);

        var token = CertificateToken.Create(Facts, key);
        // A token is two Base64Url parts joined by a dot: the payload bytes and an ECDSA signature
        // over them with SHA-256.
        var parts = token.Split('.');
        var payload = Base64Url.DecodeFromChars(parts[0]);
        var signature = Base64Url.DecodeFromChars(parts[1]);

        Assert.Equal(2, parts.Length);
        Assert.True(verifier.VerifyData(payload, signature, HashAlgorithmName.SHA256));
        // Flipping one bit of the payload must break the signature, so the signature covers the
        // exact payload bytes.
        payload[^2] ^= 1;
        Assert.False(verifier.VerifyData(payload, signature, HashAlgorithmName.SHA256));
        // The payload is decoded afresh because the array above was altered; Web defaults
        // (camelCase names) must read it back into facts equal to the originals.
        var facts = JsonSerializer.Deserialize<CertificateFacts>(Base64Url.DecodeFromChars(parts[0]), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Assert.Equal(Facts, facts);
        // No firmware text appears in the decoded payload.
        Assert.DoesNotContain("firmware", System.Text.Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[0])));
    }

    [Theory]
    [InlineData("de-DE", "de")]
    [InlineData("fr-FR", "en")]
    public void VerificationUrl_UsesASupportedLanguage(string culture, string slug)
    {
        // A supported culture maps to its language code; an unsupported one such as fr-FR falls
        // back to en.
        Assert.Equal(slug, CertificateToken.LanguageSlug(culture));
        // The token goes after the language segment as a URL fragment; by the URL standard a
        // browser keeps the fragment out of the request it sends.
        Assert.Equal($"https://diskguard.example/verify/{slug}#abc.def", CertificateToken.VerificationUrl("abc.def", CertificateToken.LanguageSlug(culture)));
    }

    [Fact]
    public void SerialHash_IsSaltedByTheNumberAndHidesTheSerial()
    {
        // Surrounding spaces in the serial are trimmed, so " S1 " hashes like "S1".
        var hash = CertificateToken.SerialHash(" S1 ", "N1");

        // The hash is 32 lowercase hex characters, that is 16 bytes.
        Assert.Matches("^[0-9a-f]{32}$", hash);
        Assert.Equal(hash, CertificateToken.SerialHash("S1", "N1"));
        // The certificate number salts the hash, so one serial gives different hashes on different
        // certificates.
        Assert.NotEqual(hash, CertificateToken.SerialHash("S1", "N2"));
        // A serial that is blank after trimming gives no hash at all.
        Assert.Null(CertificateToken.SerialHash(" ", "N1"));
    }
}
