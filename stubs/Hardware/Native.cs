/*
 * STAND-IN (not part of DiskGuard; compiled off Windows only, in place of
 * src/DiskGuard.Hardware/Interop/Native.cs). The same SetupAPI, CfgMgr32, kernel32 and shell32
 * functions, answered from the simulated machine (SimMachine, read from stubs/machine.json or the
 * file named by DISKGUARD_MACHINE) instead of Windows: the disk interfaces and device tree, device
 * handles, control codes (through StorageSimulator), sector reads and volumes. Handles are real file
 * descriptors on /dev/null, so SafeFileHandle closes them as usual; which simulated device a handle
 * stands for is kept beside it. Failures set the last error as Windows would.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Interop;

internal static unsafe partial class Native
{
    private const int ErrorFileNotFound = 2, ErrorInvalidHandle = 6, ErrorInsufficientBuffer = 122,
        ErrorUnrecognizedVolume = 1005;
    private const int CrSuccess = 0, CrNoSuchDevNode = 0x0D, CrBufferSmall = 0x1A, CrNoSuchValue = 0x25;
    private static readonly Guid PciDeviceProperties = new("3AB22E31-8264-4B4E-9AF5-A8D2D8E33E62");

    private sealed class OpenDevice(SimDisk? disk, SimVolume? volume, bool access)
    {
        public SimDisk? Disk { get; } = disk;
        public SimVolume? Volume { get; } = volume;
        public bool Access { get; } = access;
    }

    private static readonly ConditionalWeakTable<SafeFileHandle, OpenDevice> Handles = new();
    private static readonly Dictionary<nint, int> VolumeSearches = [];
    private static nint _lastSearch = 0x7000;
    private static uint _errorMode;

    // ---- SetupAPI: one interface per simulated disk ---------------------------------------------

    public static IntPtr SetupDiGetClassDevs(in Guid classGuid, IntPtr enumerator, IntPtr hwndParent, Digcf flags)
    {
        _ = SimMachine.Current;
        // Every call gives this one fixed value and ignores the class, enumerator and flags, while
        // Windows builds a new device information set for each call.
        return Succeed(new IntPtr(0x5E70));
    }

    public static bool SetupDiEnumDeviceInterfaces(
        IntPtr deviceInfoSet, IntPtr deviceInfoData, in Guid interfaceClassGuid, int memberIndex,
        ref SpDeviceInterfaceData deviceInterfaceData)
    {
        if (interfaceClassGuid != DiskInterfaceGuid || memberIndex >= SimMachine.Current.Disks.Count)
            return Fail(ErrorNoMoreItems);
        deviceInterfaceData.Reserved = memberIndex + 1;
        return Succeed(true);
    }

    public static bool SetupDiGetDeviceInterfaceDetail(
        IntPtr deviceInfoSet, ref SpDeviceInterfaceData deviceInterfaceData, byte* deviceInterfaceDetailData,
        int deviceInterfaceDetailDataSize, out int requiredSize, ref SpDevInfoData deviceInfoData)
    {
        int index = (int)deviceInterfaceData.Reserved - 1;
        string path = SimMachine.Current.Disks[index].InterfacePath;
        requiredSize = 4 + (path.Length + 1) * sizeof(char);
        deviceInfoData.DevInst = DevInst(index, 0);
        // The cbSize field at the start of the detail buffer is neither checked nor written here,
        // while Windows fails with ERROR_INVALID_USER_BUFFER when it is wrong.
        if (deviceInterfaceDetailData is null || deviceInterfaceDetailDataSize < requiredSize)
            return Fail(ErrorInsufficientBuffer);
        char* target = (char*)(deviceInterfaceDetailData + 4);
        path.AsSpan().CopyTo(new Span<char>(target, path.Length));
        target[path.Length] = '\0';
        return Succeed(true);
    }

    public static bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet) => Succeed(true);

    // ---- CfgMgr32: the disk and the parents listed for it ---------------------------------------

    /// <summary>Device nodes: (disk index + 1) in the high bits, 0 for the disk, 1.. for its parents.</summary>
    private static uint DevInst(int diskIndex, int level) => (uint)((diskIndex + 1) << 8 | level);

    private static SimDisk? DiskOf(uint devInst, out int level)
    {
        level = (int)(devInst & 0xFF);
        int index = (int)(devInst >> 8) - 1;
        var disks = SimMachine.Current.Disks;
        return index >= 0 && index < disks.Count && level <= disks[index].Parents.Count ? disks[index] : null;
    }

    public static int CM_Get_Device_ID(uint devInst, char* buffer, int bufferLength, int flags)
    {
        if (DiskOf(devInst, out int level) is not { } disk)
            return CrNoSuchDevNode;
        string id = level == 0 ? disk.InstanceId : disk.Parents[level - 1].InstanceId;
        if (id.Length + 1 > bufferLength)
            return CrBufferSmall;
        id.AsSpan().CopyTo(new Span<char>(buffer, id.Length));
        buffer[id.Length] = '\0';
        return CrSuccess;
    }

    public static int CM_Get_Parent(out uint parent, uint devInst, int flags)
    {
        parent = 0;
        if (DiskOf(devInst, out int level) is not { } disk || level >= disk.Parents.Count)
            return CrNoSuchDevNode;
        parent = devInst + 1;
        return CrSuccess;
    }

    /// <summary>Only the PCIe link properties of PCI devices exist (DEVPROP_TYPE_UINT32).</summary>
    public static int CM_Get_DevNode_Property(
        uint devInst, in DevPropKey propertyKey, out uint propertyType, void* buffer, ref int bufferSize, int flags)
    {
        // The property type stays 0 even on success, while Windows sets it to DEVPROP_TYPE_UINT32
        // for these link properties.
        propertyType = 0;
        if (DiskOf(devInst, out int level) is not { } disk)
            return CrNoSuchDevNode;
        SimDevNode? node = level == 0 ? null : disk.Parents[level - 1];
        uint? value = propertyKey.FormatId != PciDeviceProperties ? null : propertyKey.PropertyId switch
        {
            9 => node?.LinkSpeed,
            10 => node?.LinkWidth,
            11 => node?.MaxLinkSpeed,
            12 => node?.MaxLinkWidth,
            _ => null,
        };
        if (value is null)
            return CrNoSuchValue;
        if (bufferSize < sizeof(uint))
        {
            bufferSize = sizeof(uint);
            return CrBufferSmall;
        }
        *(uint*)buffer = value.Value;
        bufferSize = sizeof(uint);
        return CrSuccess;
    }

    // ---- kernel32: devices ------------------------------------------------------------------------

    /// <summary>
    /// Opens \\.\PhysicalDriveN, a disk interface path or a volume (\\?\Volume{guid}). Read or
    /// write access to a disk needs an elevated process.
    /// </summary>
    public static SafeFileHandle CreateFile(
        string fileName, uint desiredAccess, FileShare shareMode, nint securityAttributes,
        OpenMode creationDisposition, uint flagsAndAttributes, nint templateFile)
    {
        // Share mode, creation disposition and flags are ignored, so a conflicting second open
        // never fails with a sharing violation as it can on Windows.
        SimMachine machine = SimMachine.Current;
        SimDisk? disk = null;
        SimVolume? volume = null;
        const string drivePrefix = @"\\.\PhysicalDrive";
        if (fileName.StartsWith(drivePrefix, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(fileName.AsSpan(drivePrefix.Length), out int number))
        {
            disk = machine.Disks.FirstOrDefault(d => d.Number == number);
        }
        else
        {
            disk = machine.Disks.FirstOrDefault(d => string.Equals(d.InterfacePath, fileName, StringComparison.OrdinalIgnoreCase));
            foreach (SimDisk d in machine.Disks)
            {
                volume ??= d.Volumes.FirstOrDefault(v => string.Equals(v.Path.TrimEnd('\\'), fileName, StringComparison.OrdinalIgnoreCase));
                if (volume is not null)
                {
                    disk = d;
                    break;
                }
            }
        }

        if (disk is null)
            return Fail(new SafeFileHandle(InvalidHandle, true), ErrorFileNotFound);
        if (desiredAccess != 0 && volume is null && !machine.Elevated)
            return Fail(new SafeFileHandle(InvalidHandle, true), ErrorAccessDenied);

        SafeFileHandle handle = File.OpenHandle("/dev/null", FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite);
        Handles.Add(handle, new OpenDevice(disk, volume, desiredAccess != 0));
        return Succeed(handle);
    }

    public static bool DeviceIoControl(
        SafeFileHandle device, uint ioControlCode, byte* inBuffer, int inBufferSize,
        byte* outBuffer, int outBufferSize, out int bytesReturned, nint overlapped)
    {
        bytesReturned = 0;
        if (!Handles.TryGetValue(device, out OpenDevice? open))
            return Fail(ErrorInvalidHandle);
        // The answer may be written over the request (one buffer both ways), so the request is copied first.
        byte[] input = new ReadOnlySpan<byte>(inBuffer, inBufferSize).ToArray();
        int error = StorageSimulator.Control(open.Disk, open.Volume, open.Access, ioControlCode, input,
            new Span<byte>(outBuffer, outBufferSize), out bytesReturned);
        return error == 0 ? Succeed(true) : Fail(error);
    }

    /// <summary>Reads sectors of a disk opened with read access, at the overlapped offset.</summary>
    public static bool ReadFile(
        SafeFileHandle file, byte* buffer, int numberOfBytesToRead, out int numberOfBytesRead, NativeOverlapped* overlapped)
    {
        numberOfBytesRead = 0;
        // A volume handle is refused here, while Windows reads from a volume opened with read
        // access.
        if (!Handles.TryGetValue(file, out OpenDevice? open) || open.Disk is null || open.Volume is not null)
            return Fail(ErrorInvalidHandle);
        if (!open.Access)
            return Fail(ErrorAccessDenied);
        long offset = (long)(uint)overlapped->OffsetHigh << 32 | (uint)overlapped->OffsetLow;
        int error = StorageSimulator.Read(open.Disk, offset, numberOfBytesToRead, out numberOfBytesRead);
        return error == 0 ? Succeed(true) : Fail(error);
    }

    // ---- kernel32: volumes ------------------------------------------------------------------------

    private static List<SimVolume> AllVolumes() => SimMachine.Current.Disks.SelectMany(d => d.Volumes).ToList();

    public static nint FindFirstVolume(char* volumeName, int bufferLength)
    {
        lock (VolumeSearches)
        {
            nint find = ++_lastSearch;
            VolumeSearches[find] = 0;
            if (FindNextVolume(find, volumeName, bufferLength))
                return find;
            VolumeSearches.Remove(find);
            return Fail(InvalidHandle, ErrorNoMoreItems);
        }
    }

    public static bool FindNextVolume(nint findVolume, char* volumeName, int bufferLength)
    {
        lock (VolumeSearches)
        {
            if (!VolumeSearches.TryGetValue(findVolume, out int next))
                return Fail(ErrorInvalidHandle);
            List<SimVolume> volumes = AllVolumes();
            if (next >= volumes.Count)
                return Fail(ErrorNoMoreItems);
            VolumeSearches[findVolume] = next + 1;
            return Copy(volumes[next].Path, volumeName, bufferLength);
        }
    }

    public static bool FindVolumeClose(nint findVolume)
    {
        lock (VolumeSearches)
            return VolumeSearches.Remove(findVolume) ? Succeed(true) : Fail(ErrorInvalidHandle);
    }

    public static uint SetErrorMode(uint mode)
    {
        // The mode is only kept and handed back; on Windows it also decides whether the system
        // shows critical-error message boxes, which has no counterpart here.
        uint previous = _errorMode;
        _errorMode = mode;
        return previous;
    }

    private static SimVolume? Volume(string path) =>
        AllVolumes().FirstOrDefault(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));

    public static bool GetVolumeInformation(
        string rootPathName, char* volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber,
        out uint maximumComponentLength, out uint fileSystemFlags, char* fileSystemNameBuffer, int fileSystemNameSize)
    {
        // Serial number, maximum component length and file system flags always come back 0, and a
        // null name buffer fails here, while Windows fills them in and takes a null buffer for
        // either name.
        volumeSerialNumber = maximumComponentLength = fileSystemFlags = 0;
        if (Volume(rootPathName) is not { } volume)
            return Fail(ErrorFileNotFound);
        if (volume.FileSystem is null)
            return Fail(ErrorUnrecognizedVolume);
        return Copy(volume.Label ?? "", volumeNameBuffer, volumeNameSize)
            && Copy(volume.FileSystem, fileSystemNameBuffer, fileSystemNameSize);
    }

    public static bool GetDiskFreeSpaceEx(
        string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes)
    {
        // Only a volume's own path is found, not a directory inside it as on Windows, and the
        // space free to the caller equals the total free space, with no quota taken off.
        freeBytesAvailable = totalNumberOfBytes = totalNumberOfFreeBytes = 0;
        if (Volume(directoryName) is not { } volume)
            return Fail(ErrorFileNotFound);
        if (volume.FileSystem is null)
            return Fail(ErrorUnrecognizedVolume);
        freeBytesAvailable = totalNumberOfFreeBytes = (ulong)volume.Free;
        totalNumberOfBytes = (ulong)volume.Size;
        return Succeed(true);
    }

    /// <summary>The mount points, each ending in a null, and one more null after the last.</summary>
    public static bool GetVolumePathNamesForVolumeName(
        string volumeName, char* volumePathNames, int bufferLength, out int returnLength)
    {
        returnLength = 0;
        if (Volume(volumeName) is not { } volume)
            return Fail(ErrorFileNotFound);
        string list = string.Concat(volume.MountPoints.Select(m => m + "\0")) + "\0";
        returnLength = list.Length;
        if (list.Length > bufferLength)
            return Fail(ErrorMoreData);
        list.AsSpan().CopyTo(new Span<char>(volumePathNames, list.Length));
        return Succeed(true);
    }

    // ---- shell32 ----------------------------------------------------------------------------------

    public static bool IsUserAnAdmin() => SimMachine.Current.Elevated;

    // ---- helpers ----------------------------------------------------------------------------------

    private const int ErrorMoreData = 234;

    private static bool Copy(string text, char* buffer, int length)
    {
        if (text.Length + 1 > length)
            return Fail(ErrorMoreData);
        text.AsSpan().CopyTo(new Span<char>(buffer, text.Length));
        buffer[text.Length] = '\0';
        return Succeed(true);
    }

    private static T Succeed<T>(T value)
    {
        // Success always clears the last error to 0, while many Windows functions leave it
        // untouched when they succeed.
        Marshal.SetLastPInvokeError(0);
        return value;
    }

    private static bool Fail(int error) => Fail(false, error);

    private static T Fail<T>(T value, int error)
    {
        Marshal.SetLastPInvokeError(error);
        return value;
    }
}
