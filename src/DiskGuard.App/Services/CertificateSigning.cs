using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using DiskGuard.Core.Certificates;
using Serilog;

namespace DiskGuard.App.Services;

/// <summary>
/// Signs certificate facts with the private key embedded when the application was built.
/// Builds without the key (source builds) create unsigned certificates instead.
/// </summary>
public static class CertificateSigning
{
    private const string ResourceName = "DiskGuard.CertificateSigningKey";

    private const string PublishedPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEEpz503OY/av7aQNs5uB/+FniWX0SpFQvdBKKh9VOfZskSqSSUz3jAZJyVmwLR1yaqGZJ9RHMMse54kO6Ofe83A==";

    private static readonly Lazy<ECDsa?> Key = new(Load);

    public static bool IsAvailable => Key.Value is not null;

    public static string? Sign(CertificateFacts facts)
    {
        ECDsa? key = Key.Value;
        return key is null ? null : CertificateToken.Create(facts, key);
    }

    private static ECDsa? Load()
    {
        using Stream? stream = typeof(CertificateSigning).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            Log.Information("No certificate signing key in this build; certificates are created without signature");
            return null;
        }

        try
        {
            using StreamReader reader = new(stream);
            ECDsa key = ECDsa.Create();
            key.ImportFromPem(reader.ReadToEnd());
            string publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
            if (publicKey != PublishedPublicKey)
            {
                // A key that does not match the published one would silently produce
                // certificates no verifier accepts — refuse it outright.
                Log.Error("The embedded certificate signing key does not match the published public key");
                key.Dispose();
                return null;
            }

            return key;
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            Log.Error(exception, "Could not load the certificate signing key");
            return null;
        }
    }
}
