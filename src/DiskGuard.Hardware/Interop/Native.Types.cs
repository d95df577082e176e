/*
 * The constants, flags and structures that go with the Windows declarations in Native.cs: control
 * codes of the storage, disk, volume, SMART and pass-through requests the Hardware code sends, the
 * SetupAPI and configuration-manager structures, and the Win32 error codes the code tests for.
 * They are the same on every system; only the functions in Native.cs are swapped off Windows.
 */
using System.Runtime.InteropServices;

namespace DiskGuard.Hardware.Interop;

internal static partial class Native
{
    /// <summary>GUID_DEVINTERFACE_DISK.</summary>
    public static readonly Guid DiskInterfaceGuid = new("53F56307-B6BF-11D0-94F2-00A0C91EFB8B");

    public static readonly IntPtr InvalidHandle = new(-1);
    public const int MaxPath = 260;

    public const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;

    public const int ErrorAccessDenied = 5;
    public const int ErrorNoMoreItems = 259;
    /// <summary>ERROR_IO_DEVICE, given when a device answers a pass-through command with an error.</summary>
    public const int ErrorIoDevice = 1117;
    public const int ErrorInvalidData = 13;

    public const uint IoctlStorageQueryProperty = 0x2D1400;
    public const uint IoctlStorageGetDeviceNumber = 0x2D1080;
    public const uint IoctlStorageProtocolCommand = 0x2DD3C0;
    public const uint IoctlDiskGetDriveGeometryEx = 0x700A0;
    public const uint IoctlDiskGetDriveLayoutEx = 0x70050;
    public const uint IoctlDiskPerformance = 0x70020;
    public const uint IoctlVolumeGetVolumeDiskExtents = 0x560000;
    public const uint SmartSendDriveCommand = 0x7C084;
    public const uint SmartRcvDriveData = 0x7C088;
    public const uint IoctlAtaPassThrough = 0x4D02C;
    public const uint IoctlScsiPassThrough = 0x4D004;

    [Flags]
    public enum Digcf : uint
    {
        Present = 0x2,
        DeviceInterface = 0x10,
    }

    [Flags]
    public enum FileShare : uint
    {
        Read = 1,
        Write = 2,
        ReadWrite = Read | Write,
    }

    public enum OpenMode : uint
    {
        Existing = 3,
    }

    /// <summary>SP_DEVICE_INTERFACE_DATA.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SpDeviceInterfaceData
    {
        public int CbSize;
        public Guid InterfaceClassGuid;
        public int Flags;
        public IntPtr Reserved;
    }

    /// <summary>SP_DEVINFO_DATA.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SpDevInfoData
    {
        public int CbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    /// <summary>DEVPROPKEY: a property set and an identifier within it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly struct DevPropKey(Guid formatId, uint propertyId)
    {
        public readonly Guid FormatId = formatId;
        public readonly uint PropertyId = propertyId;
    }
}
