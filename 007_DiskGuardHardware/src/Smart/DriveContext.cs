/*
 * What a SMART provider gets to know about one drive: its number and device path, the open handle,
 * the storage descriptors, whether the handle has administrator access, and the device-tree facts
 * (instance ID, vendor ID of the USB device above it) that pick a bridge's vendor commands.
 */
using DiskGuard.Core.Models;
using DiskGuard.Hardware.Detection;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Smart;

/// <summary>
/// One drive as the providers see it. The handle belongs to the caller, who disposes it after every
/// provider has run.
/// </summary>
public sealed record DriveContext(
    int DiskNumber,
    string DevicePath,
    SafeFileHandle Handle,
    StorageDeviceInfo Storage,
    bool IsAdmin,
    string? InstanceId,
    ushort? UsbVendorId)
{
    public BusKind Bus => Storage.Bus;
}
