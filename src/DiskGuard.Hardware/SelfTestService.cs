/*
 * Reads and starts drive-firmware self-tests through a physical-drive handle that must be opened
 * with administrator access. Open reads the bus kind once, and that value picks the path. NVMe
 * drives use a log-page query to read and a hand-built protocol-command buffer to start. Every
 * other bus tries a fixed list of ATA transports in order, with separate lists for USB/SD and
 * direct attachment. Each public call opens and disposes its own handle, so calls share only the
 * static transport arrays.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;
using DiskGuard.Hardware.Detection;
using DiskGuard.Hardware.Interop;
using DiskGuard.Hardware.Smart;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware;

/// <summary>
/// PercentComplete is null whenever no test is running, and Error is set only on the failure paths.
/// </summary>
public sealed record SelfTestState(
    bool Supported,
    bool Running,
    int? PercentComplete,
    IReadOnlyList<SelfTestEntry> Log,
    string? Error = null);

public sealed class SelfTestService(ILogger<SelfTestService> logger)
{
    /// <summary>In-flight firmware tests and their recent history.</summary>
    public SelfTestState Read(int diskNumber)
    {
        // A null context means the open failed or lacked admin rights, and error says why;
        // otherwise disposing the context at the end of Read closes the handle.
        using var ctx = Open(diskNumber, out var error);
        if (ctx == null)
            return new SelfTestState(false, false, null, [], error);

        if (ctx.Bus == BusKind.Nvme)
        {
            var data = NvmeSmartProvider.Query(ctx.Handle, NvmeSmartProvider.DeviceProtocolSpecific,
                NvmeSmartProvider.DataTypeLogPage, NvmeSmartProvider.LogSelfTest, 0, NvmeSelfTestLog.Size, out var e);
            if (data == null)
                return new SelfTestState(false, false, null, [],
                    $"NVMe Log Page 06h not available (Win32 error {e})");
            var nvme = NvmeSelfTestLog.Parse(data);
            // Any nonzero current operation counts as running, and the percentage is passed on
            // only then, so an idle drive reports null instead of a leftover figure.
            var running = nvme.CurrentOperation != 0;
            return new SelfTestState(true, running, running ? nvme.CurrentCompletionPercent : null, nvme.Entries);
        }

        foreach (var transport in TransportsFor(ctx.Bus))
        {
            // The log is fetched first, but only the status page decides whether this transport
            // works; an unreadable log still yields a state with an empty history.
            var log = transport.Execute(ctx.Handle, AtaCommand.SmartReadSelfTestLog, out _);
            var page = transport.Execute(ctx.Handle, AtaCommand.SmartReadData, out _);
            // A missing or invalid status page moves on to the next transport and discards this
            // transport's log.
            if (page == null || !AtaSmartParser.IsValidPage(page)) continue;
            var (running, percent, _) = AtaSelfTestLog.ExecutionStatus(page);
            var entries = log is { } p && AtaSmartParser.IsValidPage(p)
                ? AtaSelfTestLog.Parse(p) : Array.Empty<SelfTestEntry>();
            return new SelfTestState(true, running, percent, entries);
        }
        return new SelfTestState(false, false, null, [], "No self-test access through this connection.");
    }

    /// <summary>
    /// Start a drive-side test. NVMe Device Self-test (opcode 14h, CDW10=1 short / 2 extended / 0Fh abort);
    /// otherwise ATA SMART EXECUTE OFFLINE IMMEDIATE through each transport in turn. On failure the note
    /// lists why each transport was rejected.
    /// </summary>
    public (bool Ok, string Note) Start(int diskNumber, SelfTestAction action)
    {
        using var ctx = Open(diskNumber, out var error);
        if (ctx == null) return (false, error!);

        if (ctx.Bus == BusKind.Nvme)
        {
            // Any action other than Short or Extended falls through to the abort code, so an
            // unexpected enum value never starts a test.
            var cdw10 = action switch
            {
                SelfTestAction.Short => 1u,
                SelfTestAction.Extended => 2u,
                _ => 0xFu,
            };
            var ok = NvmeAdminCommand(ctx.Handle, NvmeOpcodeDeviceSelfTest, NvmeSmartProvider.AllNamespaces, cdw10,
                out var e);
            logger.LogInformation("NVMe self-test {Action} on disk {Disk}: {Result} ({Error})", action,
                diskNumber, ok, e);
            // Note is null on success, so callers should read it only when Ok is false.
            return ok ? (true, null!) : (false, $"The Windows NVMe driver rejected the Device Self-test command (Win32 error {e}).");
        }

        var sub = action switch
        {
            SelfTestAction.Short => (byte)1,
            SelfTestAction.Extended => (byte)2,
            _ => (byte)0x7F,
        };
        // Each rejected transport adds "Name: error", and the entries are joined with "; ", so two
        // failures give "first: 5; second: 1".
        var attempts = new List<string>();
        foreach (var transport in TransportsFor(ctx.Bus))
        {
            var cmd = AtaCommand.SmartExecuteOffline(sub);
            // The first transport that accepts the command ends the loop, and the later ones are
            // never tried.
            if (transport.ExecuteNonData(ctx.Handle, cmd, out var e))
            {
                logger.LogInformation("ATA self-test {Action} started on disk {Disk} via {Transport}", action,
                    diskNumber, transport.Name);
                return (true, null!);
            }
            attempts.Add($"{transport.Name}: {e}");
        }
        return (false, string.Join("; ", attempts));
    }

    private const byte NvmeOpcodeDeviceSelfTest = 0x14;

    private static bool NvmeAdminCommand(SafeFileHandle h, byte opcode, uint nsid, uint cdw10, out int error)
    {
        // The fixed offsets in this 144-byte buffer are written in the platform's little-endian
        // order: the opcode goes at 80, the namespace at 84 and the command dword at 120.
        var buf = new byte[144];
        var s = buf.AsSpan();
        BitConverter.TryWriteBytes(s.Slice(0, 4), 1u);
        BitConverter.TryWriteBytes(s.Slice(4, 4), 0x54u);
        BitConverter.TryWriteBytes(s.Slice(8, 4), 3u);
        BitConverter.TryWriteBytes(s.Slice(12, 4), 0x80000000u);
        BitConverter.TryWriteBytes(s.Slice(24, 4), 0x40u);
        BitConverter.TryWriteBytes(s.Slice(40, 4), 0x1Eu);
        BitConverter.TryWriteBytes(s.Slice(56, 4), 1u);
        s[80] = opcode;
        BitConverter.TryWriteBytes(s.Slice(84, 4), nsid);
        BitConverter.TryWriteBytes(s.Slice(120, 4), cdw10);            // 01h short, 02h extended, 0Fh abort
        var result = Ioctl.Send(h, Native.IoctlStorageProtocolCommand,
            buf, buf.Length, out _);
        // Even when the ioctl call succeeds, the dword at offset 16 must equal 1; any other value
        // is returned negated, so 5 becomes -5 in error.
        if (result == 0 && BitConverter.ToUInt32(buf, 16) != 1u) result = -(int)BitConverter.ToUInt32(buf, 16);
        // The command counts as accepted only when error ends up 0.
        return (error = result) == 0;
    }

    /// <summary>Transports for directly attached drives, tried in order.</summary>
    private static readonly IAtaTransport[] NativeTransports =
        [new SmartIoctlTransport(), new AtaPassThroughTransport()];

    /// <summary>
    /// USB and SD drives try the ext: true variant first, then ext: false.
    /// </summary>
    private static readonly IAtaTransport[] UsbTransports = [new SatTransport(ext: true), new SatTransport(ext: false)];

    /// <summary>The connection decides which command carries an ATA request.</summary>
    private static IAtaTransport[] TransportsFor(BusKind bus) =>
        bus is BusKind.Usb or BusKind.SdCard ? UsbTransports : NativeTransports;

    /// <summary>
    /// The context owns the handle, so disposing it closes the handle.
    /// </summary>
    private sealed class Context(SafeFileHandle handle, BusKind bus) : IDisposable
    {
        public SafeFileHandle Handle { get; } = handle;
        public BusKind Bus { get; } = bus;

        public void Dispose() => Handle.Dispose();
    }

    private static Context? Open(int diskNumber, out string? error)
    {
        var handle = DeviceHandle.Open($@"\\.\PhysicalDrive{diskNumber}", out var admin, out var winError);
        // A handle opened without admin access is disposed and treated the same as a failed open.
        if (handle == null || !admin)
        {
            handle?.Dispose();
            error = $"Cannot open disk {diskNumber} with administrator access (Win32 error {winError}).";
            return null;
        }
        // The connection decides which commands the drive will answer; it is read once, here.
        var bus = StorageDescriptors.Read(handle).Bus;
        error = null;
        return new Context(handle, bus);
    }
}
