/*
 * Tests of the drive service and the SMART providers, as HardwareFactory joins them, on the
 * simulated machine: which provider reads which drive, what each drive carries (identity, PCIe
 * link, partitions, volumes with BitLocker), the RAID and virtual layers that get no SMART read,
 * the notices for a drive no provider can read and for a process without elevation, and a
 * drive that is gone.
 */
using System.Text.Json.Nodes;
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;
using DiskGuard.Hardware;
using Xunit;

namespace DiskGuard.Tests;

[Collection(SimulatedMachineCollection.Name)]
public sealed class HardwareDriveServiceTests : IDisposable
{
    private readonly TestMachine _machine = new();

    public void Dispose() => _machine.Dispose();

    private static IReadOnlyList<PhysicalDrive> Scan() => HardwareFactory.CreateDriveService().Scan();

    [Fact]
    public void EachDriveIsReadByTheProviderForItsConnection()
    {
        var drives = Scan().ToDictionary(d => d.Index);

        Assert.Equal(9, drives.Count);
        Assert.Equal((DataSourceKind.NvmeLogPage, "IOCTL_STORAGE_QUERY_PROPERTY"), Source(drives[0]));
        Assert.Equal((DataSourceKind.AtaSmart, "SMART_RCV_DRIVE_DATA"), Source(drives[1]));
        Assert.Equal((DataSourceKind.AtaPassThrough, "IOCTL_ATA_PASS_THROUGH"), Source(drives[2]));
        Assert.Equal((DataSourceKind.SatOverUsb, "SAT ATA PASS-THROUGH (16)"), Source(drives[3]));
        Assert.Equal((DataSourceKind.UsbBridgeVendor, "Realtek E4h"), Source(drives[4]));
        Assert.Equal((DataSourceKind.UsbBridgeVendor, "ASMedia E6h"), Source(drives[5]));
        Assert.Equal((DataSourceKind.UsbBridgeVendor, "JMicron DFh"), Source(drives[6]));
        Assert.Equal((DataSourceKind.WmiFallback, "MSFT_StorageReliabilityCounter"), Source(drives[7]));
        Assert.Null(drives[8].Smart);
        Assert.All(drives.Values.Take(8), d => Assert.Empty(d.Notices));

        static (DataSourceKind, string) Source(PhysicalDrive d) => (d.Smart.Source, d.Smart.SourceDetail);
    }

    [Fact]
    public void DrivesCarryIdentityLinkLayoutAndVolumes()
    {
        var drives = Scan().ToDictionary(d => d.Index);

        // NVMe: Identify Controller, the health log and the PCIe link of the PCI parent.
        PhysicalDrive nvme = drives[0];
        Assert.Equal("NVMe 1.3", nvme.Identity.Standard);
        Assert.Equal(new InterfaceLink(LinkKind.Pcie, 4, 4, 4, 4), nvme.Identity.Link);
        Assert.Equal(313, nvme.Smart.Nvme!.CompositeTemperatureKelvin);
        Assert.Equal(MediaKind.Ssd, nvme.Media);
        Assert.Equal(PartitionStyle.Gpt, nvme.PartitionStyle);
        Assert.Equal([1, 2, 3, 4], nvme.Partitions.Select(p => p.Number));
        VolumeInfo system = Assert.Single(nvme.Volumes, v => v.MountPoints.Count > 0);
        Assert.Equal(["C:"], system.DriveLetters);
        Assert.Equal(("Windows", "NTFS", BitLockerState.Encrypted), (system.Label, system.FileSystem, system.BitLocker));

        // An ATA drive behind a USB bridge: IDENTIFY gives the drive's own model and SATA link,
        // the descriptor still names the enclosure.
        PhysicalDrive usb = drives[3];
        Assert.Equal("Portable SSD T5", usb.Model);
        Assert.Equal("Samsung Portable SSD T5", usb.DisplayModel);
        Assert.Equal(new InterfaceLink(LinkKind.Sata, 3, null, 3, null), usb.Identity.Link);
        Assert.Equal(1, usb.Identity.RotationRate);

        // The old PATA drive: no SATA words, an MBR partition at sector 63, and a locked volume elsewhere.
        Assert.Null(drives[6].Identity.Link);
        Assert.Equal(5400, drives[6].Identity.RotationRate);
        Assert.False(Assert.Single(drives[6].Partitions).IsAligned4K);
        Assert.Equal(BitLockerState.EncryptedLocked, Assert.Single(drives[5].Volumes).BitLocker);
        Assert.Null(drives[5].Volumes[0].FileSystem);
    }

    [Fact]
    public void EditingTheMachineChangesWhatIsRead()
    {
        JsonNode reallocated = _machine.Disk(1)["ata"]!["attributes"]!.AsArray().First(a => (int)a!["id"]! == 5)!;
        reallocated["raw"] = 24;
        _machine.Disk(0)["parents"]![0]!["linkSpeed"] = 3;
        _machine.Save();

        var drives = Scan().ToDictionary(d => d.Index);

        Assert.Equal(24UL, drives[1].Smart.Ata!.Single(a => a.Id == 5).Raw48);
        Assert.True(drives[0].Identity.Link.IsDegraded);
    }

    [Theory]
    [InlineData("RAID", DriveNoticeKind.RaidController)]
    [InlineData("Spaces", DriveNoticeKind.StorageSpaces)]
    [InlineData("Virtual", DriveNoticeKind.VirtualDisk)]
    public void RaidAndVirtualDisksGetANoticeInsteadOfSmart(string bus, DriveNoticeKind notice)
    {
        // A SATA drive behind such a layer would answer, but its SMART is not read.
        _machine.Disk(1)["bus"] = bus;
        _machine.Save();

        PhysicalDrive drive = Scan().Single(d => d.Index == 1);

        Assert.Null(drive.Smart);
        Assert.Equal(notice, Assert.Single(drive.Notices).Kind);
    }

    [Fact]
    public void ADriveNoProviderCanReadGetsANoticeWithEveryReason()
    {
        _machine.Disk(3)["bridge"] = null;   // a USB bridge without SAT or vendor commands
        _machine.Disk(7)["reliability"] = null; // a SAS drive without reliability counters
        _machine.Save();

        var drives = Scan().ToDictionary(d => d.Index);

        DriveNotice usb = Assert.Single(drives[3].Notices);
        Assert.Equal(DriveNoticeKind.NoSmartViaAdapter, usb.Kind);
        Assert.Contains("SAT: SAT ATA PASS-THROUGH (16): 1117; SAT ATA PASS-THROUGH (12): 1117", usb.Detail);
        Assert.Contains("WMI: ", usb.Detail);
        Assert.Null(drives[3].Smart);
        Assert.Equal(DriveNoticeKind.SmartUnsupported, Assert.Single(drives[7].Notices).Kind);
        Assert.Equal(MediaKind.Hdd, drives[7].Media);
    }

    [Fact]
    public void WithoutElevationDrivesAreListedWithoutSmartAndSaySo()
    {
        _machine.Root["elevated"] = false;
        _machine.Save();
        IDriveService service = HardwareFactory.CreateDriveService();

        var drives = service.Scan();

        Assert.False(service.IsElevated);
        Assert.Equal(9, drives.Count);
        Assert.All(drives.Where(d => !d.IsRaidOrVirtual), d =>
        {
            Assert.Null(d.Smart);
            Assert.Equal(DriveNoticeKind.NotElevated, Assert.Single(d.Notices).Kind);
        });
        // Descriptors, layout and volumes need no rights; BitLocker does.
        Assert.Equal("Samsung SSD 980 PRO 1TB", drives[0].Model);
        Assert.Equal(BitLockerState.Unknown, drives[0].Volumes.Single(v => v.MountPoints.Count > 0).BitLocker);
    }

    [Fact]
    public void ScanDriveRereadsOneDriveAndGivesNullWhenItIsGone()
    {
        IDriveService service = HardwareFactory.CreateDriveService();
        Assert.Equal("ST2000DM008-2FR102", service.ScanDrive(1)?.DisplayModel);

        _machine.Disks.Remove(_machine.Disk(1));
        _machine.Save();

        Assert.Null(service.ScanDrive(1));
        Assert.Equal(8, service.Scan().Count);
    }
}
