/*
 * Declares the scanning contract for drives and the self-test actions it can request. A full scan
 * can be cancelled, while a single-drive rescan takes only a disk number. DriveService fulfils it:
 * it enumerates the disks, maps the volumes once per scan, reads each disk's descriptors, partition
 * layout and (NVMe) PCIe link, and lets the first SMART provider that can read the drive fill its
 * report. RAID and virtual disks get no SMART read, only a notice saying why.
 */
using System.Globalization;
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;
using DiskGuard.Hardware.Detection;
using DiskGuard.Hardware.Interop;
using DiskGuard.Hardware.Smart;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware;

/// <summary>
/// High-level entry point for drive scanning.
/// </summary>
public interface IDriveService
{
    /// <summary>Whether the current process runs elevated.</summary>
    bool IsElevated { get; }

    /// <summary>Enumerates all physical drives with their S.M.A.R.T. data.</summary>
    IReadOnlyList<PhysicalDrive> Scan(CancellationToken cancellationToken = default);

    /// <summary>Re-reads a single drive; null when it is gone.</summary>
    PhysicalDrive? ScanDrive(int diskNumber);
}

public enum SelfTestAction
{
    Short = 0,
    Extended = 1,
    Abort = 2
}

/// <summary>
/// Reads every physical drive through the SMART providers, in the order they are given.
/// </summary>
public sealed class DriveService(IEnumerable<ISmartProvider> providers, ILogger<DriveService> logger) : IDriveService
{
    private readonly IReadOnlyList<ISmartProvider> _providers = providers.ToList();

    public bool IsElevated => Native.IsUserAnAdmin();

    public IReadOnlyList<PhysicalDrive> Scan(CancellationToken cancellationToken = default)
    {
        Dictionary<int, List<VolumeInfo>> volumes = VolumeMapper.Map(logger);
        var drives = new List<PhysicalDrive>();
        foreach (DiskInterface disk in DiskEnumerator.Enumerate(logger))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Read(disk, volumes) is { } drive)
                drives.Add(drive);
        }
        return drives;
    }

    public PhysicalDrive? ScanDrive(int diskNumber) =>
        DiskEnumerator.Enumerate(logger).FirstOrDefault(d => d.DiskNumber == diskNumber) is { } disk
            ? Read(disk, VolumeMapper.Map(logger))
            : null;

    private PhysicalDrive? Read(DiskInterface disk, Dictionary<int, List<VolumeInfo>> volumes)
    {
        string path = $@"\\.\PhysicalDrive{disk.DiskNumber}";
        using SafeFileHandle? handle = DeviceHandle.Open(path, out bool admin, out int error);
        if (handle is null)
        {
            logger.LogWarning("Cannot open {Path}: Win32 error {Error}", path, error);
            return null;
        }

        StorageDeviceInfo info = StorageDescriptors.Read(handle);
        var layout = DriveLayoutReader.Read(handle);
        var context = new DriveContext(disk.DiskNumber, handle, info,
            info.Bus == BusKind.Usb ? UsbVendorId(disk.DevInst) : null);

        SmartReport? smart = null;
        var notices = new List<DriveNotice>();
        // A RAID, Storage Spaces or virtual layer hides its members' SMART (see IsRaidOrVirtual).
        DriveNoticeKind? layer = info.Bus switch
        {
            BusKind.Raid => DriveNoticeKind.RaidController,
            BusKind.StorageSpaces => DriveNoticeKind.StorageSpaces,
            BusKind.Virtual => DriveNoticeKind.VirtualDisk,
            _ => null,
        };
        if (layer is { } kind)
        {
            notices.Add(new DriveNotice(kind));
        }
        else
        {
            var errors = new List<string>();
            foreach (ISmartProvider provider in _providers.Where(p => p.CanHandle(context)))
            {
                SmartReadResult result = provider.Read(context);
                if (result.Report is { } report)
                {
                    smart = report;
                    break;
                }
                errors.Add($"{provider.Name}: {result.Error}");
            }

            if (smart is null)
            {
                string detail = string.Join("; ", errors);
                logger.LogInformation("No SMART data for disk {Disk}: {Detail}", disk.DiskNumber, detail);
                notices.Add(new DriveNotice(
                    !admin ? DriveNoticeKind.NotElevated
                    : info.Bus == BusKind.Usb ? DriveNoticeKind.NoSmartViaAdapter
                    : DriveNoticeKind.SmartUnsupported, detail));
            }
        }

        DriveIdentity? identity = smart?.Identity;
        if (info.Bus == BusKind.Nvme && PcieLinkReader.Read(disk.DevInst) is { } link)
        {
            identity = (identity ?? new DriveIdentity
            {
                Model = info.Product ?? "",
                SerialNumber = info.SerialNumber ?? "",
                Firmware = info.Revision ?? "",
            }) with { Link = link };
        }

        return new PhysicalDrive
        {
            Index = disk.DiskNumber,
            DevicePath = path,
            InstanceId = disk.InstanceId ?? "",
            Model = info.Product ?? identity?.Model ?? path,
            Vendor = info.Vendor ?? "",
            Firmware = info.Revision ?? "",
            SerialNumber = info.SerialNumber ?? "",
            CapacityBytes = info.Length > 0 ? info.Length : identity?.CapacityBytes ?? 0,
            Bus = info.Bus,
            // The seek penalty is the direct answer; without it the rotation rate (1 = solid
            // state) decides, and NVMe is always solid state.
            Media = info.IncursSeekPenalty switch
            {
                true => MediaKind.Hdd,
                false => MediaKind.Ssd,
                null => identity?.RotationRate switch
                {
                    1 => MediaKind.Ssd,
                    > 1 => MediaKind.Hdd,
                    _ => info.Bus == BusKind.Nvme ? MediaKind.Ssd : MediaKind.Unknown,
                },
            },
            IsRemovable = info.Removable,
            TrimEnabled = info.TrimEnabled,
            WriteCacheEnabled = info.WriteCacheEnabled,
            Identity = identity,
            Smart = smart,
            Volumes = volumes.GetValueOrDefault(disk.DiskNumber) ?? [],
            PartitionStyle = layout?.Style,
            Partitions = layout?.Partitions ?? [],
            Notices = notices,
        };
    }

    /// <summary>
    /// Walks up to five parents for the USB device the disk hangs off, whose instance ID starts
    /// with USB\VID_ and the vendor ID in hex; it tells which bridge's vendor commands apply.
    /// </summary>
    private static ushort? UsbVendorId(uint devInst)
    {
        uint current = devInst;
        for (int depth = 0; depth < 5 && Native.CM_Get_Parent(out uint parent, current, 0) == 0; depth++)
        {
            current = parent;
            string? id = DiskEnumerator.GetInstanceId(current);
            if (id is { Length: >= 12 } && id.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase)
                && ushort.TryParse(id.AsSpan(8, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort vendor))
                return vendor;
        }
        return null;
    }
}
