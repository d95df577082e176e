/*
 * Builds a stable 32-character lowercase hex key from a SHA-256 hash of the trimmed model, serial
 * and capacity.
 */
using System.Security.Cryptography;
using System.Text;

namespace DiskGuard.Core.Models;

/// <summary>Stable per-drive identifier. Falls back to a hash when no serial number is available.</summary>
public static class DriveKey
{
    /// <summary>Construct a stable string key from identity fields. No serial → hash of (model + capacity).</summary>
    public static string Compute(string? model, string? serial, long capacityBytes)
    {
        // When a serial is present, capacity is written as 0. Model X with serial S1 gives
        // "X|S1|0", and with a blank serial and capacity 500 it gives "X||500".
        var basis = $"{model?.Trim()}|{serial?.Trim()}|{(string.IsNullOrWhiteSpace(serial) ? capacityBytes : 0)}";
        // Only the first 16 hash bytes are kept.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis)), 0, 16).ToLowerInvariant();
    }
}
