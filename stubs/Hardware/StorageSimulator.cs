/*
 * STAND-IN (not part of DiskGuard; compiled off Windows only). Simulates the Windows storage stack
 * and the drives behind it for the Native stand-in: it answers each device control code by building
 * the Windows structure from the disk's data in the machine file (storage descriptors, geometry,
 * partition layout, volume extents, performance counters), runs ATA commands (IDENTIFY, SMART data
 * and thresholds through Core's AtaSmartParser.BuildPages, the self-test log, EXECUTE OFF-LINE
 * IMMEDIATE) as they arrive through the SMART IOCTLs, ATA pass-through, SAT or the JMicron bridge,
 * and NVMe admin commands (Identify, the health log through Core's NvmeHealthLog.ToBytes, the error
 * and self-test logs, Device Self-test) through the protocol queries and the Realtek and ASMedia
 * bridges. Self-tests run for their set time and end in the log; reads of bad regions fail.
 */
using System.Buffers.Binary;
using System.Text;
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;

namespace DiskGuard.Hardware.Interop;

internal static class StorageSimulator
{
    private const int ErrorInvalidFunction = 1, ErrorCrc = 23, ErrorNotSupported = 50, ErrorInvalidParameter = 87,
        ErrorInsufficientBuffer = 122;
    private const byte StatusOk = 0x50, StatusError = 0x51;

    /// <summary>Answers one control code; returns the Win32 error, 0 on success.</summary>
    public static int Control(SimDisk? disk, SimVolume? volume, bool access, uint code, byte[] input, Span<byte> output,
        out int returned)
    {
        returned = 0;
        if (code == Native.IoctlVolumeGetVolumeDiskExtents)
            return volume is null ? ErrorInvalidFunction : Extents(disk!, output, out returned);
        if (disk is null)
            return ErrorInvalidFunction;

        // Commands that reach the drive itself need a handle opened with read and write access.
        bool toDevice = code is Native.SmartRcvDriveData or Native.SmartSendDriveCommand or Native.IoctlAtaPassThrough
            or Native.IoctlScsiPassThrough or Native.IoctlStorageProtocolCommand
            || code == Native.IoctlStorageQueryProperty && input.Length >= 4 && BitConverter.ToInt32(input, 0) is 49 or 50;
        if (toDevice && !access)
            return Native.ErrorAccessDenied;

        lock (disk)
        {
            switch (code)
            {
                case Native.IoctlStorageGetDeviceNumber:
                    if (output.Length < 12) return ErrorInsufficientBuffer;
                    // Only DeviceNumber is written; DeviceType at offset 0 and PartitionNumber at
                    // 8 keep whatever the caller's buffer held, while Windows fills both.
                    Put32(output, 4, disk.Number);
                    returned = 12;
                    return 0;
                case Native.IoctlStorageQueryProperty:
                    return Property(disk, input, output, out returned);
                case Native.IoctlDiskGetDriveGeometryEx:
                    return Geometry(disk, output, out returned);
                case Native.IoctlDiskGetDriveLayoutEx:
                    return Layout(disk, output, out returned);
                case Native.IoctlDiskPerformance:
                    return Performance(disk, output, out returned);
                case Native.SmartRcvDriveData or Native.SmartSendDriveCommand:
                    return SmartIoctl(disk, code, input, output, out returned);
                case Native.IoctlAtaPassThrough:
                    return AtaPassThrough(disk, input, output, out returned);
                case Native.IoctlScsiPassThrough:
                    return ScsiPassThrough(disk, input, output, out returned);
                case Native.IoctlStorageProtocolCommand:
                    return ProtocolCommand(disk, input, output, out returned);
                default:
                    return ErrorInvalidFunction;
            }
        }
    }

    /// <summary>
    /// Reads from the simulated surface: offsets and lengths must be whole sectors, a read that
    /// touches a bad region fails with a CRC error, one that touches a slow region takes longer.
    /// The simulated media holds no data, so the buffer is left as it is.
    /// </summary>
    public static int Read(SimDisk disk, long offset, int count, out int read)
    {
        read = 0;
        if (offset % 512 != 0 || count % 512 != 0 || offset < 0)
            return ErrorInvalidParameter;
        int length = (int)Math.Min(count, Math.Max(0, disk.Capacity - offset));
        if (length == 0)
            return 0;
        if (disk.BadRegions.Any(r => r.Overlaps(offset, length)))
            return ErrorCrc;
        if (disk.SlowRegions.Any(r => r.Overlaps(offset, length)))
            Thread.Sleep(disk.SlowReadMs);
        lock (disk)
            disk.HostBytesRead += length;
        read = length;
        return 0;
    }

    // ---- storage stack ------------------------------------------------------------------------

    private static int Property(SimDisk disk, byte[] input, Span<byte> output, out int returned)
    {
        returned = 0;
        if (input.Length < 8)
            return ErrorInvalidParameter;
        int property = BitConverter.ToInt32(input, 0);
        byte[]? answer;
        switch (property)
        {
            // Version, Size, device type, command queueing and raw properties length stay 0, while
            // Windows sets Size to the full length needed, so a caller that sizes a second call
            // from a short first answer gets 0 here.
            case 0: // StorageDeviceProperty: STORAGE_DEVICE_DESCRIPTOR with its strings after it
                var strings = new MemoryStream();
                int At(string? text)
                {
                    if (text is null) return 0;
                    int offset = 40 + (int)strings.Length;
                    strings.Write(Encoding.ASCII.GetBytes(text + "\0"));
                    return offset;
                }
                int vendor = At(disk.Vendor), product = At(disk.Product), revision = At(disk.Revision), serial = At(disk.Serial);
                answer = new byte[40 + strings.Length];
                answer[10] = (byte)(disk.Removable ? 1 : 0);
                Put32(answer, 12, vendor);
                Put32(answer, 16, product);
                Put32(answer, 20, revision);
                Put32(answer, 24, serial);
                Put32(answer, 28, disk.BusType);
                strings.ToArray().CopyTo(answer, 40);
                break;
            case 1: // StorageAdapterProperty
                // Only BusType is set; maximum transfer length, alignment mask and the other
                // adapter fields stay 0, while Windows reports the adapter's values.
                answer = new byte[32];
                answer[24] = (byte)disk.AdapterBusType;
                break;
            case 4: // StorageDeviceWriteCacheProperty
                if (disk.WriteCache is not { } cache) return ErrorNotSupported;
                answer = new byte[28];
                Put32(answer, 12, cache ? 2 : 1);
                break;
            case 7 or 8: // StorageDeviceSeekPenaltyProperty, StorageDeviceTrimProperty
                if ((property == 7 ? disk.SeekPenalty : disk.Trim) is not { } flag) return ErrorNotSupported;
                answer = new byte[12];
                answer[8] = (byte)(flag ? 1 : 0);
                break;
            case 49 or 50: // protocol-specific: NVMe Identify or Get Log Page
                return ProtocolQuery(disk, input, output, out returned);
            default:
                return ErrorNotSupported;
        }

        if (output.Length < 8)
            return ErrorInsufficientBuffer;
        returned = Math.Min(answer.Length, output.Length);
        answer.AsSpan(0, returned).CopyTo(output);
        return 0;
    }

    private static int ProtocolQuery(SimDisk disk, byte[] input, Span<byte> output, out int returned)
    {
        returned = 0;
        if (disk.Nvme is null || disk.Bridge is not null || input.Length < 48 || BitConverter.ToInt32(input, 8) != 3)
            return ErrorNotSupported;
        int dataType = BitConverter.ToInt32(input, 12);
        uint request = BitConverter.ToUInt32(input, 16);
        int offset = BitConverter.ToInt32(input, 24), length = BitConverter.ToInt32(input, 28);
        byte[]? data = NvmeAdmin(disk, dataType == 1 ? (byte)0x06 : dataType == 2 ? (byte)0x02 : (byte)0xFF, request, length);
        if (data is null)
            return ErrorNotSupported;
        if (output.Length < 8 + offset + length)
            return ErrorInsufficientBuffer;

        // STORAGE_PROTOCOL_DATA_DESCRIPTOR: Version and Size (left as they are), the request's protocol data, then the data.
        input.AsSpan(8, 40).CopyTo(output.Slice(8));
        data.AsSpan(0, Math.Min(length, data.Length)).CopyTo(output.Slice(8 + offset));
        returned = 8 + offset + length;
        return 0;
    }

    private static int Geometry(SimDisk disk, Span<byte> output, out int returned)
    {
        returned = 0;
        if (output.Length < 32)
            return ErrorInsufficientBuffer;
        // Only DiskSize is written: cylinders, media type, tracks, sectors per track and
        // BytesPerSector are left as the caller's buffer had them, where Windows fills in the
        // disk's geometry.
        Put64(output, 24, disk.Capacity);
        returned = 32;
        return 0;
    }

    private static int Layout(SimDisk disk, Span<byte> output, out int returned)
    {
        returned = 0;
        int size = 48 + disk.Partitions.Count * 144;
        if (output.Length < size)
            return ErrorInsufficientBuffer;
        output.Slice(0, size).Clear();
        Put32(output, 0, disk.PartitionStyle switch { PartitionStyle.Mbr => 0, PartitionStyle.Gpt => 1, _ => 2 });
        Put32(output, 4, disk.Partitions.Count);
        for (int i = 0; i < disk.Partitions.Count; i++)
        {
            SimPartition p = disk.Partitions[i];
            Span<byte> e = output.Slice(48 + i * 144, 144);
            // Each entry's own PartitionStyle stays 0 (MBR) even on a GPT disk, and the disk GUID,
            // partition GUIDs, attributes and MBR boot fields stay zero, while Windows fills them
            // in.
            Put64(e, 8, p.Offset);
            Put64(e, 16, p.Length);
            Put32(e, 24, p.Number);
            if (disk.PartitionStyle == PartitionStyle.Gpt)
            {
                (p.Type is null ? Guid.Empty : Guid.Parse(p.Type)).TryWriteBytes(e.Slice(32, 16));
                Encoding.Unicode.GetBytes((p.Name ?? "").AsSpan(0, Math.Min(36, p.Name?.Length ?? 0)), e.Slice(72, 72));
            }
            else if (p.Type is not null)
            {
                e[32] = Convert.ToByte(p.Type.Replace("0x", ""), 16);
            }
        }
        returned = size;
        return 0;
    }

    private static int Extents(SimDisk disk, Span<byte> output, out int returned)
    {
        returned = 0;
        if (output.Length < 32)
            return ErrorInsufficientBuffer;
        // Only the disk number of the single extent is written; its StartingOffset and
        // ExtentLength stay as the caller's buffer had them, while Windows gives the partition's
        // offset and length.
        Put32(output, 0, 1);
        Put32(output, 8, disk.Number);
        returned = 32;
        return 0;
    }

    /// <summary>DISK_PERFORMANCE: the file's counters, grown by the background rates and the host's reads.</summary>
    private static int Performance(SimDisk disk, Span<byte> output, out int returned)
    {
        returned = 0;
        if (output.Length < 88)
            return ErrorInsufficientBuffer;
        double seconds = (DateTime.UtcNow - SimMachine.Current.LoadedAt).TotalSeconds;
        long read = disk.Io.BytesRead + (long)(disk.Io.ReadRate * seconds) + disk.HostBytesRead;
        long written = disk.Io.BytesWritten + (long)(disk.Io.WriteRate * seconds);
        // Only the byte counters are written; times, read and write counts, queue depth, QueryTime
        // and the storage manager name keep the caller's buffer contents, where Windows fills
        // them.
        Put64(output, 0, read);
        Put64(output, 8, written);
        returned = 88;
        return 0;
    }

    // ---- ATA transports -------------------------------------------------------------------------

    /// <summary>Drives on an ATA, SATA or SCSI miniport answer the ATA IOCTLs; USB disks do not.</summary>
    private static bool DirectAta(SimDisk disk) => disk.Ata is not null && disk.Bridge is null
        && disk.BusType is 0x01 or 0x02 or 0x03 or 0x0B;

    private static int SmartIoctl(SimDisk disk, uint code, byte[] input, Span<byte> output, out int returned)
    {
        returned = 0;
        if (!DirectAta(disk) || !disk.Ata!.SmartIoctl)
            return ErrorInvalidFunction;
        if (input.Length < 33 || output.Length < 16 || code == Native.SmartRcvDriveData && output.Length < 16 + 512)
            return ErrorInsufficientBuffer;
        bool ok = Ata(disk, input[4], input[5], input[6], input[7], input[8], input[10], out byte[]? data);
        output.Slice(0, 16).Clear();
        Put32(output, 0, data?.Length ?? 0);
        // On an abort bIDEError stays 0 here, while Windows copies the drive's error register into
        // it alongside SMART_IDE_ERROR.
        output[4] = (byte)(ok ? 0 : 1); // SMART_IDE_ERROR
        data?.CopyTo(output.Slice(16));
        returned = 16 + (data?.Length ?? 0);
        return 0;
    }

    private static int AtaPassThrough(SimDisk disk, byte[] input, Span<byte> output, out int returned)
    {
        returned = 0;
        if (!DirectAta(disk))
            return ErrorInvalidFunction;
        if (input.Length < 48)
            return ErrorInvalidParameter;
        int length = BitConverter.ToInt32(input, 8), offset = (int)BitConverter.ToInt64(input, 24);
        bool ok = Ata(disk, input[40], input[41], input[42], input[43], input[44], input[46], out byte[]? data);
        input.AsSpan(0, 48).CopyTo(output);
        // On an abort only the status byte changes: the error register at offset 40 still holds
        // the request's features, where a real drive sets ABRT there.
        output[46] = ok ? StatusOk : StatusError;
        if (data is not null && length >= data.Length && offset + data.Length <= output.Length)
            data.CopyTo(output.Slice(offset));
        returned = output.Length;
        return 0;
    }

    /// <summary>
    /// SCSI commands go to the USB bridge, which knows only its own command set: SAT's ATA
    /// PASS-THROUGH, or the Realtek, ASMedia or JMicron vendor command. Anything else ends in
    /// CHECK CONDITION with ILLEGAL REQUEST / INVALID COMMAND OPERATION CODE.
    /// </summary>
    private static int ScsiPassThrough(SimDisk disk, byte[] input, Span<byte> output, out int returned)
    {
        returned = 0;
        if (input.Length < 56)
            return ErrorInvalidParameter;
        int cdbLength = input[6], length = BitConverter.ToInt32(input, 12);
        int dataOffset = (int)BitConverter.ToInt64(input, 24);
        byte[] c = input.AsSpan(36, Math.Min(16, cdbLength)).ToArray();
        byte[]? data = null;
        bool ok = (disk.Bridge?.ToLowerInvariant(), c.Length > 0 ? c[0] : 0) switch
        {
            ("sat", 0x85) when disk.Ata is not null => Ata(disk, c[4], c[6], c[8], c[10], c[12], c[14], out data),
            ("sat", 0xA1) when disk.Ata is not null => Ata(disk, c[3], c[4], c[5], c[6], c[7], c[9], out data),
            ("jmicron", 0xDF) when disk.Ata is not null => Ata(disk, c[5], c[6], c[7], c[8], c[9], c[11], out data),
            ("realtek", 0xE4) when disk.Nvme is not null => (data = NvmeAdmin(disk, c[3], c[4], length)) is not null,
            ("asmedia", 0xE6) when disk.Nvme is not null => (data = NvmeAdmin(disk, c[1], c[3], length)) is not null,
            _ => false,
        };

        input.AsSpan(0, 56).CopyTo(output);
        // Failure shows only in this status byte: no sense bytes are written at SenseInfoOffset,
        // while a real device returns sense data with CHECK CONDITION.
        output[2] = (byte)(ok ? 0 : 2); // GOOD or CHECK CONDITION
        if (ok && data is not null && dataOffset + Math.Min(length, data.Length) <= output.Length)
            data.AsSpan(0, Math.Min(length, data.Length)).CopyTo(output.Slice(dataOffset));
        returned = output.Length;
        return 0;
    }

    // ---- the ATA drive --------------------------------------------------------------------------

    /// <summary>
    /// Runs one ATA command on the simulated drive; false means the drive aborted it. Data-in
    /// commands return their 512-byte sector.
    /// </summary>
    private static bool Ata(SimDisk disk, byte features, byte count, byte lbaLow, byte lbaMid, byte lbaHigh, byte command,
        out byte[]? data)
    {
        data = null;
        SimAta? ata = disk.Ata;
        if (ata is null)
            return false;
        if (command == 0xEC)
        {
            data = Identify(disk, ata);
            return true;
        }
        if (command != 0xB0 || lbaMid != 0x4F || lbaHigh != 0xC2 || !ata.Features.Contains(FeatureKind.Smart))
            return false;

        Settle(disk);
        // Only READ DATA, READ THRESHOLDS, the self-test log read and EXECUTE OFF-LINE IMMEDIATE
        // run; RETURN STATUS, ENABLE and DISABLE OPERATIONS and other subcommands are aborted
        // here, while a drive with SMART carries them out.
        switch (features)
        {
            case 0xD0:
                data = SmartData(disk, ata);
                return true;
            case 0xD1:
                data = AtaSmartParser.BuildPages(Attributes(ata)).Thresholds;
                return true;
            case 0xD5 when lbaLow == 0x06:
                data = AtaSelfTestLogPage(disk);
                return true;
            case 0xD4 when ata.Features.Contains(FeatureKind.SelfTest):
                return lbaLow switch
                {
                    0x01 => Start(disk, SelfTestKind.Short),
                    0x02 => Start(disk, SelfTestKind.Extended),
                    0x7F => Stop(disk),
                    _ => false,
                };
            default:
                return false;
        }
    }

    private static List<AtaSmartAttribute> Attributes(SimAta ata) => ata.Attributes.Select(a => new AtaSmartAttribute
    {
        Id = a.Id,
        Flags = a.Flags,
        Current = a.Current,
        Worst = a.Worst,
        Threshold = a.Threshold,
        RawBytes = BitConverter.GetBytes(a.Raw)[..6],
    }).ToList();

    /// <summary>SMART READ DATA with the self-test execution status and polling times filled in.</summary>
    private static byte[] SmartData(SimDisk disk, SimAta ata)
    {
        byte[] page = AtaSmartParser.BuildPages(Attributes(ata)).Data;
        if (disk.Running is { } run)
        {
            int remaining = Math.Clamp((int)Math.Ceiling((100 - Percent(run)) / 10.0), 1, 9);
            page[AtaSelfTestLog.ExecutionStatusOffset] = (byte)(0xF0 | remaining);
        }
        else if (disk.SelfTests.FirstOrDefault() is { } last)
        {
            page[AtaSelfTestLog.ExecutionStatusOffset] = (byte)(AtaResult(last.Result) << 4);
        }
        Seal(page);
        return page;
    }

    /// <summary>SMART self-test log (06h): 21 circular descriptors, the index of the newest at byte 508.</summary>
    private static byte[] AtaSelfTestLogPage(SimDisk disk)
    {
        byte[] page = new byte[512];
        var entries = disk.SelfTests.Take(21).Reverse().ToList(); // oldest first
        for (int i = 0; i < entries.Count; i++)
        {
            SelfTestEntry e = entries[i];
            Span<byte> d = page.AsSpan(2 + i * 24, 24);
            d[0] = e.Kind switch { SelfTestKind.Short => 1, SelfTestKind.Extended => 2, _ => 3 };
            d[1] = (byte)(AtaResult(e.Result) << 4);
            BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(2), (ushort)Math.Min(e.PowerOnHours, ushort.MaxValue));
            d[4] = e.SegmentNumber;
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(5), (uint)(e.FailingLba ?? uint.MaxValue));
        }
        page[508] = (byte)entries.Count;
        Seal(page);
        return page;
    }

    private static int AtaResult(SelfTestResult result) => result switch
    {
        SelfTestResult.Passed => 0x0,
        SelfTestResult.Aborted => 0x1,
        SelfTestResult.AbortedByReset => 0x2,
        SelfTestResult.FatalError => 0x3,
        SelfTestResult.FailedElectrical => 0x5,
        SelfTestResult.FailedServo => 0x6,
        SelfTestResult.FailedRead or SelfTestResult.FailedSegment => 0x7,
        SelfTestResult.FailedHandling => 0x8,
        SelfTestResult.InProgress => 0xF,
        _ => 0x4,
    };

    /// <summary>IDENTIFY DEVICE built from the drive's identity, capacity and feature sets.</summary>
    private static byte[] Identify(SimDisk disk, SimAta ata)
    {
        var w = new ushort[256];
        bool Has(FeatureKind f) => ata.Features.Contains(f);
        ushort Bits(params (bool On, int Bit)[] bits) => (ushort)bits.Where(b => b.On).Sum(b => 1 << b.Bit);
        void Text(int word, int words, string text)
        {
            string padded = text.PadRight(words * 2)[..(words * 2)];
            for (int i = 0; i < words; i++)
                w[word + i] = (ushort)(padded[2 * i] << 8 | padded[2 * i + 1]);
        }

        // Words not set below stay 0, among them word 49, where real ATA drives report LBA and DMA
        // support.
        long sectors = disk.Capacity / 512;
        Text(10, 10, ata.Serial);
        Text(23, 4, ata.Firmware);
        Text(27, 20, ata.Model);
        w[48] = (ushort)(0x4000 | Bits((Has(FeatureKind.Sed), 0)));
        w[60] = (ushort)Math.Min(sectors, 0x0FFFFFFF);
        w[61] = (ushort)(Math.Min(sectors, 0x0FFFFFFF) >> 16);
        if (ata.MaxSataGeneration is int max)
        {
            w[76] = (ushort)(Bits((Has(FeatureKind.Ncq), 8)) | ((1 << (max + 1)) - 1 & 0xE));
            w[77] = (ushort)((ata.SataGeneration ?? 0) << 1);
            w[78] = Bits((Has(FeatureKind.DevSleep), 8));
            w[79] = Bits((Has(FeatureKind.DevSleep), 8));
        }
        w[80] = 0x07E0; // ATA/ATAPI-5 to ACS-3
        w[82] = Bits((Has(FeatureKind.Smart), 0), (Has(FeatureKind.Security), 1), (Has(FeatureKind.WriteCache), 5), (true, 14));
        w[83] = (ushort)(0x4000 | Bits((Has(FeatureKind.Apm), 3), (Has(FeatureKind.Aam), 9), (Has(FeatureKind.Lba48), 10)));
        w[84] = (ushort)(0x4000 | Bits((Has(FeatureKind.SelfTest), 1), (Has(FeatureKind.Smart), 0)));
        w[85] = Bits((Has(FeatureKind.Smart), 0), (Has(FeatureKind.Security), 1), (Has(FeatureKind.WriteCache), 5));
        w[86] = (ushort)(0x4000 | Bits((Has(FeatureKind.Apm), 3), (Has(FeatureKind.Aam), 9), (Has(FeatureKind.Lba48), 10)));
        w[87] = (ushort)(0x4000 | Bits((Has(FeatureKind.SelfTest), 1), (Has(FeatureKind.Smart), 0)));
        for (int i = 0; i < 4; i++)
            w[100 + i] = (ushort)(sectors >> (16 * i));
        w[106] = 0x4000;
        w[169] = Bits((Has(FeatureKind.Trim), 0));
        w[217] = ata.RotationRate;

        byte[] data = new byte[512];
        for (int i = 0; i < 256; i++)
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(i * 2), w[i]);
        return data;
    }

    // ---- the NVMe drive -------------------------------------------------------------------------

    /// <summary>
    /// Runs an NVMe admin command that returns data: Identify (06h, CNS 1 controller) or Get Log
    /// Page (02h: 01h error information, 02h SMART/health, 06h device self-test). Null when the
    /// drive does not support it.
    /// </summary>
    private static byte[]? NvmeAdmin(SimDisk disk, byte opcode, uint cdw10, int length)
    {
        SimNvme? nvme = disk.Nvme;
        if (nvme is null)
            return null;
        Settle(disk);
        byte[]? data = (opcode, cdw10 & 0xFF) switch
        {
            (0x06, 0x01) => NvmeIdentify(disk, nvme),
            (0x02, 0x01) => NvmeErrorLog(nvme),
            (0x02, 0x02) => nvme.Health.ToBytes(),
            (0x02, 0x06) when nvme.SelfTest => NvmeSelfTestLogPage(disk),
            _ => null,
        };
        if (data is null)
            return null;
        byte[] sized = new byte[Math.Max(0, length)];
        data.AsSpan(0, Math.Min(data.Length, sized.Length)).CopyTo(sized);
        return sized;
    }

    private static byte[] NvmeIdentify(SimDisk disk, SimNvme nvme)
    {
        // Fields not written stay 0, among them the PCI vendor ID at offset 0 and the number of
        // namespaces at 516, which a real controller reports.
        byte[] d = new byte[4096];
        void Text(int offset, int size, string text) => Encoding.ASCII.GetBytes(text.PadRight(size)[..size]).CopyTo(d, offset);
        Text(4, 20, nvme.Serial);
        Text(24, 40, nvme.Model);
        Text(64, 8, nvme.Firmware);
        var version = Version.Parse(nvme.Version);
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(80), (uint)(version.Major << 16 | version.Minor << 8 | Math.Max(0, version.Build)));
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(256), (ushort)(nvme.SelfTest ? 0x10 : 0));
        d[262] = (byte)Math.Clamp(nvme.ErrorLogCapacity - 1, 0, 255);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(266), nvme.WarningTemperatureKelvin);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(268), nvme.CriticalTemperatureKelvin);
        BinaryPrimitives.WriteUInt128LittleEndian(d.AsSpan(280), (UInt128)disk.Capacity);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(520), (ushort)(nvme.DatasetManagement ? 0x04 : 0));
        d[525] = (byte)(nvme.VolatileWriteCache ? 1 : 0);
        return d;
    }

    /// <summary>Error information log: one used entry per logged error, highest error count first.</summary>
    private static byte[] NvmeErrorLog(SimNvme nvme)
    {
        // Each used entry carries only its error count; submission queue ID, command ID, status
        // field and the other fields stay 0, while a real controller records them.
        byte[] log = new byte[nvme.ErrorLogCapacity * 64];
        ulong total = (ulong)nvme.Health.ErrorLogEntries;
        for (int i = 0; i < nvme.ErrorLogCapacity && (ulong)i < total; i++)
            BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(i * 64), total - (ulong)i);
        return log;
    }

    /// <summary>Device Self-test log (06h): the running operation and 20 entries, newest first.</summary>
    private static byte[] NvmeSelfTestLogPage(SimDisk disk)
    {
        byte[] log = new byte[NvmeSelfTestLog.Size];
        if (disk.Running is { } run)
        {
            log[0] = (byte)run.Kind;
            log[1] = (byte)Percent(run);
        }
        for (int i = 0; i < 20; i++)
        {
            Span<byte> e = log.AsSpan(4 + i * 28, 28);
            if (i >= disk.SelfTests.Count)
            {
                e[0] = 0x0F; // unused
                continue;
            }
            SelfTestEntry entry = disk.SelfTests[i];
            int result = entry.Result switch
            {
                SelfTestResult.Passed => 0x0, SelfTestResult.Aborted => 0x1, SelfTestResult.AbortedByReset => 0x2,
                SelfTestResult.AbortedByNamespaceRemoval => 0x3, SelfTestResult.AbortedByFormat => 0x4,
                SelfTestResult.FatalError => 0x5, SelfTestResult.FailedUnknownSegment => 0x6,
                SelfTestResult.AbortedUnknown => 0x8, SelfTestResult.AbortedSanitize => 0x9, _ => 0x7,
            };
            e[0] = (byte)((byte)entry.Kind << 4 | result);
            e[1] = entry.SegmentNumber;
            e[2] = (byte)(entry.FailingLba is null ? 0 : 0x02);
            BinaryPrimitives.WriteUInt64LittleEndian(e.Slice(4), entry.PowerOnHours);
            BinaryPrimitives.WriteUInt64LittleEndian(e.Slice(16), entry.FailingLba ?? 0);
        }
        return log;
    }

    /// <summary>IOCTL_STORAGE_PROTOCOL_COMMAND: the NVMe Device Self-test command (14h).</summary>
    private static int ProtocolCommand(SimDisk disk, byte[] input, Span<byte> output, out int returned)
    {
        returned = 0;
        if (disk.Nvme is null || disk.Bridge is not null)
            return ErrorNotSupported;
        if (input.Length < 144 || BitConverter.ToInt32(input, 8) != 3)
            return ErrorInvalidParameter;
        byte opcode = input[80];
        uint cdw10 = BitConverter.ToUInt32(input, 120);
        bool ok;
        lock (disk)
        {
            Settle(disk);
            ok = opcode == 0x14 && disk.Nvme.SelfTest && (cdw10 & 0xF) switch
            {
                0x1 => Start(disk, SelfTestKind.Short),
                0x2 => Start(disk, SelfTestKind.Extended),
                0xF => Stop(disk),
                _ => false,
            };
        }
        input.CopyTo(output);
        Put32(output, 16, ok ? 1 : 2); // STORAGE_PROTOCOL_STATUS_SUCCESS or _ERROR
        returned = input.Length;
        return 0;
    }

    // ---- self-tests -----------------------------------------------------------------------------

    private static bool Start(SimDisk disk, SelfTestKind kind)
    {
        if (disk.Running is not null)
            return false;
        disk.Running = new SimSelfTestRun(kind, DateTime.UtcNow,
            TimeSpan.FromSeconds(kind == SelfTestKind.Short ? disk.ShortTestSeconds : disk.ExtendedTestSeconds));
        return true;
    }

    /// <summary>Aborting ends the running test as aborted by the host; with none running it is a no-op.</summary>
    private static bool Stop(SimDisk disk)
    {
        if (disk.Running is { } run)
            disk.SelfTests.Insert(0, new SelfTestEntry(run.Kind, SelfTestResult.Aborted, PowerOnHours(disk), 0, null));
        disk.Running = null;
        return true;
    }

    /// <summary>
    /// Ends a test whose time is up. An extended test reads the whole surface and so fails at the
    /// first bad region; a short one passes.
    /// </summary>
    private static void Settle(SimDisk disk)
    {
        if (disk.Running is not { } run || DateTime.UtcNow < run.Started + run.Duration)
            return;
        SimRegion? bad = run.Kind == SelfTestKind.Extended ? disk.BadRegions.MinBy(r => r.Offset) : null;
        disk.SelfTests.Insert(0, bad is null
            ? new SelfTestEntry(run.Kind, SelfTestResult.Passed, PowerOnHours(disk), 0, null)
            : new SelfTestEntry(run.Kind, disk.Nvme is null ? SelfTestResult.FailedRead : SelfTestResult.FailedSegment,
                PowerOnHours(disk), 0, (ulong)(bad.Offset / 512)));
        disk.Running = null;
    }

    private static int Percent(SimSelfTestRun run) =>
        Math.Clamp((int)((DateTime.UtcNow - run.Started) / run.Duration * 100), 0, 99);

    private static ulong PowerOnHours(SimDisk disk) => disk.Nvme is { } nvme
        ? (ulong)nvme.Health.PowerOnHours
        : (disk.Ata?.Attributes.FirstOrDefault(a => a.Id == 9)?.Raw ?? 0) & 0xFFFFFFFF;

    // ---- helpers --------------------------------------------------------------------------------

    /// <summary>Sets the last byte so the 512-byte page sums to zero.</summary>
    private static void Seal(byte[] page) => page[511] = (byte)(256 - page.Take(511).Sum(b => b) % 256);

    private static void Put32(Span<byte> s, int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(s.Slice(offset), value);

    private static void Put64(Span<byte> s, int offset, long value) => BinaryPrimitives.WriteInt64LittleEndian(s.Slice(offset), value);
}
