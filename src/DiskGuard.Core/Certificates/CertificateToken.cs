/*
 * Turns certificate facts into a signed, URL-safe token and the verification link printed on the
 * certificate. The token is the facts as compact JSON and an ECDSA P-256 / SHA-256 signature over
 * exactly those bytes, both in base64url and joined by a dot, so a verifier holding the published
 * public key can check the signature and read the facts back. No key is held here: the caller
 * hands one in, and a build without one makes no token.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DiskGuard.Core.Certificates;

/// <summary>Signed verification tokens and links for drive certificates.</summary>
public static class CertificateToken
{
    /// <summary>The verification page printed under the QR code; the language slug and the token are appended.</summary>
    public const string VerificationBase = "https://diskguard.example/verify/";

    /// <summary>The languages the verification site is written in; the first is the fallback.</summary>
    private static readonly string[] Languages = ["en", "de"];

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Signs the facts with <paramref name="key"/>: <c>base64url(json) + "." + base64url(signature)</c>,
    /// the signature in the fixed-size IEEE P1363 form.
    /// </summary>
    public static string Create(CertificateFacts facts, ECDsa key)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(facts, Json);
        byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256);
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>
    /// The link a reader opens or scans, e.g. <c>https://diskguard.example/verify/de#…</c>. The
    /// token travels in the fragment, so it never reaches a server log.
    /// </summary>
    public static string VerificationUrl(string token, string languageSlug) =>
        $"{VerificationBase}{languageSlug}#{token}";

    /// <summary>
    /// The site language for a culture name: its two-letter language when the site has it
    /// (<c>de-AT</c> gives <c>de</c>), else English.
    /// </summary>
    public static string LanguageSlug(string cultureName)
    {
        string language = cultureName.Split('-', '_')[0].ToLowerInvariant();
        return Languages.Contains(language) ? language : Languages[0];
    }

    /// <summary>
    /// The first 16 bytes of SHA-256 over <c>number|serial</c> as lowercase hex, or null when the
    /// serial is blank. Salting with the number keeps one drive's certificates unlinkable.
    /// </summary>
    public static string? SerialHash(string? serial, string number)
    {
        if (string.IsNullOrWhiteSpace(serial))
            return null;

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{number}|{serial.Trim()}"));
        return Convert.ToHexString(hash, 0, 16).ToLower(CultureInfo.InvariantCulture);
    }
}
