/*
 * Reads the BitLocker state of every volume once from WMI (Win32_EncryptableVolume) and keys it by
 * the volume GUID path, the same string VolumeMapper gets from FindFirstVolume. Where WMI cannot be
 * asked (no BitLocker on this edition, or no administrator rights) the table is empty and every
 * volume reads Unknown.
 */
using System.Management;
using System.Runtime.InteropServices;
using DiskGuard.Core.Models;
using Microsoft.Extensions.Logging;

namespace DiskGuard.Hardware.Detection;

internal static class BitLockerReader
{
    public static IReadOnlyDictionary<string, BitLockerState> Read(ILogger logger)
    {
        var result = new Dictionary<string, BitLockerState>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\CIMV2\Security\MicrosoftVolumeEncryption",
                "SELECT DeviceID, ConversionStatus, ProtectionStatus FROM Win32_EncryptableVolume");
            using ManagementObjectCollection volumes = searcher.Get();
            foreach (ManagementBaseObject volume in volumes)
            {
                using (volume)
                {
                    if (volume["DeviceID"] is string id)
                        result[id] = Map(volume["ConversionStatus"], volume["ProtectionStatus"]);
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            logger.LogDebug(ex, "BitLocker state not available");
        }

        return result;
    }

    /// <summary>
    /// ConversionStatus 0 is fully decrypted and 1 fully encrypted; 2 to 5 are a conversion in
    /// progress or paused. A fully encrypted volume whose protection status is 2 (unknown) is
    /// locked.
    /// </summary>
    private static BitLockerState Map(object? conversion, object? protection) =>
        Convert.ToInt32(conversion ?? -1) switch
        {
            0 => BitLockerState.NotEncrypted,
            1 => Convert.ToInt32(protection ?? 0) == 2 ? BitLockerState.EncryptedLocked : BitLockerState.Encrypted,
            >= 2 and <= 5 => BitLockerState.InProgress,
            _ => BitLockerState.Unknown,
        };
}
