/*
 * The Windows functions the Hardware code calls: SetupAPI to walk the disk interfaces, the
 * configuration manager to read device IDs, parents and properties, and kernel32 to open devices,
 * send control codes, read sectors and walk volumes. Every call that can fail sets the last error,
 * which callers read with Marshal.GetLastPInvokeError. This file is compiled on Windows only; other
 * systems compile the stand-in under stubs/Hardware with the same members.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Interop;

/// <summary>
/// P/Invoke declarations for SetupAPI, CfgMgr32, kernel32 and shell32.
/// </summary>
internal static unsafe partial class Native
{
    /// <summary>
    /// Returns a device information set, or a value equal to InvalidHandle on failure; the set
    /// stays allocated until SetupDiDestroyDeviceInfoList frees it.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", SetLastError = true)]
    public static extern IntPtr SetupDiGetClassDevs(in Guid classGuid, IntPtr enumerator, IntPtr hwndParent, Digcf flags);

    /// <summary>
    /// The member index counts up from 0, and the call returns false with ErrorNoMoreItems once it
    /// passes the last interface. CbSize must be set before the call.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetupDiEnumDeviceInterfaces(
        IntPtr deviceInfoSet, IntPtr deviceInfoData, in Guid interfaceClassGuid, int memberIndex,
        ref SpDeviceInterfaceData deviceInterfaceData);

    /// <summary>
    /// The detail buffer is a raw pointer, so the caller sizes it from requiredSize and fills in
    /// its leading size field. The SpDevInfoData filled in here gives the DevInst that the
    /// configuration-manager calls take.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetupDiGetDeviceInterfaceDetail(
        IntPtr deviceInfoSet, ref SpDeviceInterfaceData deviceInterfaceData, byte* deviceInterfaceDetailData,
        int deviceInterfaceDetailDataSize, out int requiredSize, ref SpDevInfoData deviceInfoData);

    /// <summary>
    /// Frees the set from SetupDiGetClassDevs, which the interface data read from it depends on, so
    /// this call comes after enumeration ends.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    /// <summary>
    /// The configuration-manager calls return their status code directly, 0 on success, instead of
    /// setting the last error; bufferLength counts characters.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW")]
    public static extern int CM_Get_Device_ID(uint devInst, char* buffer, int bufferLength, int flags);

    /// <summary>
    /// Gives the parent device instance, so repeated calls climb the device tree one level at a
    /// time.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    public static extern int CM_Get_Parent(out uint parent, uint devInst, int flags);

    /// <summary>
    /// bufferSize is in bytes and is passed by reference, so it can report the size the property
    /// needs; propertyType tells how to read the bytes.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_PropertyW")]
    public static extern int CM_Get_DevNode_Property(
        uint devInst, in DevPropKey propertyKey, out uint propertyType, void* buffer, ref int bufferSize, int flags);

    /// <summary>
    /// Failure gives an invalid handle rather than null, so callers test IsInvalid. An access value
    /// of 0 opens a device for queries only.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFile(
        string fileName, uint desiredAccess, FileShare shareMode, nint securityAttributes,
        OpenMode creationDisposition, uint flagsAndAttributes, nint templateFile);

    /// <summary>
    /// The buffers are raw pointers, so callers keep them pinned for the whole call, as Ioctl does
    /// with fixed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeviceIoControl(
        SafeFileHandle device, uint ioControlCode, byte* inBuffer, int inBufferSize,
        byte* outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    /// <summary>
    /// The overlapped argument is a pointer, so null asks for a synchronous read.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ReadFile(
        SafeFileHandle file, byte* buffer, int numberOfBytesToRead, out int numberOfBytesRead, NativeOverlapped* overlapped);

    /// <summary>
    /// Writes the first volume GUID path into volumeName and returns a search handle for
    /// FindNextVolume, or -1 on failure.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "FindFirstVolumeW", SetLastError = true)]
    public static extern nint FindFirstVolume(char* volumeName, int bufferLength);

    /// <summary>
    /// Returns false with ErrorNoMoreItems after the last volume.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "FindNextVolumeW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FindNextVolume(nint findVolume, char* volumeName, int bufferLength);

    /// <summary>
    /// Ends the search that FindFirstVolume began.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FindVolumeClose(nint findVolume);

    /// <summary>
    /// Returns the previous mode, which a caller can pass back to restore it.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint SetErrorMode(uint mode);

    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetVolumeInformation(
        string rootPathName, char* volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber,
        out uint maximumComponentLength, out uint fileSystemFlags, char* fileSystemNameBuffer, int fileSystemNameSize);

    /// <summary>
    /// freeBytesAvailable counts only what the calling user may use, while totalNumberOfFreeBytes
    /// counts all free space.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetDiskFreeSpaceEx(
        string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);

    /// <summary>
    /// The buffer receives a list of null-terminated paths ended by an extra null; lengths count
    /// characters.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNamesForVolumeNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetVolumePathNamesForVolumeName(
        string volumeName, char* volumePathNames, int bufferLength, out int returnLength);

    /// <summary>True when the process runs with an elevated administrator token.</summary>
    [DllImport("shell32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsUserAnAdmin();
}
