/*
 * STAND-IN (not part of DiskGuard; compiled off Windows only, in place of the System.Management
 * package). The WMI types the Hardware code calls (ManagementObjectSearcher, ManagementObject and
 * its collection, ManagementException), answering two namespaces from the simulated machine
 * (SimMachine): Win32_EncryptableVolume in root\CIMV2\Security\MicrosoftVolumeEncryption with each
 * volume's BitLocker conversion and protection status, and MSFT_PhysicalDisk in
 * root\Microsoft\Windows\Storage with its related MSFT_StorageReliabilityCounter. A query is
 * "SELECT ... FROM Class [WHERE Property = 'value']". Both need an elevated process, as on Windows.
 */
using System.Collections;
using System.Text.RegularExpressions;
using DiskGuard.Core.Models;
using DiskGuard.Hardware.Interop;

namespace System.Management;

internal class ManagementException(string message) : SystemException(message);

internal class ManagementBaseObject(IReadOnlyDictionary<string, object?> properties) : IDisposable
{
    /// <summary>A property the object does not carry reads as null.</summary>
    public object? this[string propertyName] => properties.GetValueOrDefault(propertyName);

    public void Dispose()
    {
    }
}

internal class ManagementObject(IReadOnlyDictionary<string, object?> properties,
    Func<string, IEnumerable<ManagementObject>>? related = null) : ManagementBaseObject(properties)
{
    public ManagementObjectCollection GetRelated(string relatedClass) =>
        new((related?.Invoke(relatedClass) ?? []).ToList());
}

internal sealed class ManagementObjectCollection(IReadOnlyList<ManagementObject> objects) : IEnumerable, IDisposable
{
    public IEnumerator GetEnumerator() => objects.GetEnumerator();

    public void Dispose()
    {
    }
}

internal sealed partial class ManagementObjectSearcher(string scope, string queryString) : IDisposable
{
    [GeneratedRegex(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Query();

    public ManagementObjectCollection Get()
    {
        Match query = Query().Match(queryString);
        if (!query.Success)
            throw new ManagementException("Invalid query");
        SimMachine machine = SimMachine.Current;
        IEnumerable<ManagementObject> objects = (scope.ToLowerInvariant(), query.Groups[1].Value.ToLowerInvariant()) switch
        {
            (@"root\cimv2\security\microsoftvolumeencryption", var c) => Elevated(machine, c == "win32_encryptablevolume"
                ? machine.Disks.SelectMany(d => d.Volumes).Where(v => v.BitLocker != BitLockerState.Unknown).Select(Encryptable)
                : []),
            (@"root\microsoft\windows\storage", "msft_physicaldisk") => machine.Disks.Select(PhysicalDisk),
            (@"root\microsoft\windows\storage", _) => [],
            _ => throw new ManagementException("Invalid namespace"),
        };
        if (query.Groups[2].Success)
            objects = objects.Where(o => string.Equals(o[query.Groups[2].Value]?.ToString(), query.Groups[3].Value,
                StringComparison.OrdinalIgnoreCase));
        return new ManagementObjectCollection(objects.ToList());
    }

    private static IEnumerable<ManagementObject> Elevated(SimMachine machine, IEnumerable<ManagementObject> objects) =>
        machine.Elevated ? objects : throw new ManagementException("Access denied");

    /// <summary>ConversionStatus 0 decrypted, 1 encrypted, 2 encrypting; ProtectionStatus 2 when locked.</summary>
    private static ManagementObject Encryptable(SimVolume volume) => new(new Dictionary<string, object?>
    {
        ["DeviceID"] = volume.Path,
        ["ConversionStatus"] = volume.BitLocker switch
        {
            BitLockerState.NotEncrypted => 0u,
            BitLockerState.InProgress => 2u,
            _ => 1u,
        },
        ["ProtectionStatus"] = volume.BitLocker switch
        {
            BitLockerState.Encrypted => 1u,
            BitLockerState.EncryptedLocked => 2u,
            _ => 0u,
        },
    });

    private static ManagementObject PhysicalDisk(SimDisk disk) => new(
        new Dictionary<string, object?>
        {
            ["DeviceId"] = disk.Number.ToString(Globalization.CultureInfo.InvariantCulture),
        },
        relatedClass => !string.Equals(relatedClass, "MSFT_StorageReliabilityCounter", StringComparison.OrdinalIgnoreCase)
            || disk.Reliability is null
            ? []
            : SimMachine.Current.Elevated
                ? [new ManagementObject(disk.Reliability.ToDictionary(p => p.Key, p => (object?)p.Value, StringComparer.OrdinalIgnoreCase))]
                : throw new ManagementException("Access denied"));

    public void Dispose()
    {
    }
}
