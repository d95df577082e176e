/*
 * Reads NVMe drives through the Windows NVMe driver's protocol-specific storage queries: Identify
 * Controller, the SMART/Health log, the error-information log and, where the drive supports
 * self-tests, the Device Self-test log. Query builds the request (a STORAGE_PROPERTY_QUERY whose
 * additional parameters are a STORAGE_PROTOCOL_SPECIFIC_DATA) and returns the data that follows
 * the answer's header. Report is shared with the USB-NVMe bridge providers.
 */
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;
using DiskGuard.Hardware.Interop;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Smart;

public sealed class NvmeSmartProvider : ISmartProvider
{
    // STORAGE_PROPERTY_ID, STORAGE_PROTOCOL_NVME_DATA_TYPE and the log identifiers used here.
    internal const uint AdapterProtocolSpecific = 49, DeviceProtocolSpecific = 50;
    internal const uint DataTypeIdentify = 1, DataTypeLogPage = 2;
    internal const uint IdentifyController = 1, LogError = 1, LogHealth = 2, LogSelfTest = 6;
    internal const uint AllNamespaces = 0xFFFFFFFF;
    private const int ProtocolTypeNvme = 3;
    /// <summary>STORAGE_PROPERTY_QUERY header (8) plus STORAGE_PROTOCOL_SPECIFIC_DATA (40).</summary>
    private const int QueryHeader = 8, ProtocolData = 40;

    public string Name => "NVMe";

    public bool CanHandle(DriveContext drive) => drive.Bus == BusKind.Nvme;

    public SmartReadResult Read(DriveContext drive)
    {
        const string detail = "IOCTL_STORAGE_QUERY_PROPERTY";
        byte[]? identify = Query(drive.Handle, AdapterProtocolSpecific, DataTypeIdentify, IdentifyController, 0,
            NvmeIdentifyParser.Size, out int error);
        if (identify is null)
            return SmartReadResult.Fail($"NVMe Identify Controller not available (Win32 error {error})");
        byte[]? health = Query(drive.Handle, DeviceProtocolSpecific, DataTypeLogPage, LogHealth, AllNamespaces,
            NvmeHealthLog.Size, out error);
        if (health is null)
            return SmartReadResult.Fail($"NVMe Log Page 02h not available (Win32 error {error})");

        // Error Log Page Entries is zero-based at byte 262 of Identify Controller.
        int errorEntries = identify[262] + 1;
        byte[]? errors = Query(drive.Handle, DeviceProtocolSpecific, DataTypeLogPage, LogError, AllNamespaces,
            errorEntries * NvmeErrorLogSummary.EntrySize, out _);
        // OACS bit 4: Device Self-test supported.
        byte[]? selfTests = (identify[256] & 0x10) != 0
            ? Query(drive.Handle, DeviceProtocolSpecific, DataTypeLogPage, LogSelfTest, 0, NvmeSelfTestLog.Size, out _)
            : null;
        return Report(identify, health, errors, selfTests, DataSourceKind.NvmeLogPage, detail);
    }

    /// <summary>
    /// Checks the Identify and health buffers and builds the report; an implausible buffer, such
    /// as a bridge's all-zero answer, fails the read.
    /// </summary>
    internal static SmartReadResult Report(byte[] identify, byte[] health, byte[]? errors, byte[]? selfTests,
        DataSourceKind source, string detail)
    {
        if (!NvmeIdentifyParser.IsPlausible(identify))
            return SmartReadResult.Fail($"{detail}: implausible Identify Controller data");
        if (!NvmeHealthLog.IsPlausible(health))
            return SmartReadResult.Fail($"{detail}: implausible SMART/Health log");

        return SmartReadResult.Ok(new SmartReport
        {
            Source = source,
            SourceDetail = detail,
            Nvme = NvmeHealthLog.Parse(health),
            NvmeErrors = errors is null ? null : NvmeErrorLogSummary.Parse(errors),
            NvmeSelfTests = selfTests is null ? null : NvmeSelfTestLog.Parse(selfTests),
            Identity = NvmeIdentifyParser.Parse(identify),
        });
    }

    /// <summary>
    /// Sends one protocol-specific query (property <paramref name="propertyId"/>, NVMe data type,
    /// request value such as the log identifier or CNS, sub-value such as the namespace) and
    /// returns <paramref name="length"/> bytes of data, or null with the Win32 error.
    /// </summary>
    public static byte[]? Query(SafeFileHandle handle, uint propertyId, uint dataType, uint requestValue,
        uint subValue, int length, out int error)
    {
        byte[] buffer = new byte[QueryHeader + ProtocolData + length];
        var s = buffer.AsSpan();
        BitConverter.TryWriteBytes(s.Slice(0, 4), propertyId);
        BitConverter.TryWriteBytes(s.Slice(8, 4), ProtocolTypeNvme);
        BitConverter.TryWriteBytes(s.Slice(12, 4), dataType);
        BitConverter.TryWriteBytes(s.Slice(16, 4), requestValue);
        BitConverter.TryWriteBytes(s.Slice(20, 4), subValue);
        BitConverter.TryWriteBytes(s.Slice(24, 4), ProtocolData);
        BitConverter.TryWriteBytes(s.Slice(28, 4), length);

        error = Ioctl.Send(handle, Native.IoctlStorageQueryProperty, buffer, buffer.Length, out _);
        if (error != 0)
            return null;

        // STORAGE_PROTOCOL_DATA_DESCRIPTOR: Version, Size, then the protocol data whose offset is
        // counted from its own start (+8).
        int offset = BitConverter.ToInt32(buffer, 24), returned = BitConverter.ToInt32(buffer, 28);
        if (offset < ProtocolData || returned < length || QueryHeader + offset + length > buffer.Length)
        {
            error = Native.ErrorInvalidData;
            return null;
        }

        return s.Slice(QueryHeader + offset, length).ToArray();
    }
}
