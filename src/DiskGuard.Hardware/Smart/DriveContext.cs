/*
 * What a SMART provider gets to know about one drive: its number, the open handle, the storage
 * descriptors, and the vendor ID of the USB device above it, which picks a bridge's vendor commands.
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
    SafeFileHandle Handle,
    StorageDeviceInfo Storage,
    ushort? UsbVendorId)
{
    public BusKind Bus => Storage.Bus;
}
