/*
 * Finds the nearest PCI device above a disk in the device tree and reads its current and maximum
 * PCIe link speed and width as device properties. The walk goes up at most five parents, skips any
 * ancestor whose instance ID does not start with PCI\, and stops at the first one that does. Raw
 * values become a generation and a lane count only when they fall in the accepted ranges.
 * Otherwise that part of the link is left null.
 */
using System.Runtime.InteropServices;
using DiskGuard.Core.Models;
using DiskGuard.Hardware.Interop;
using Microsoft.Win32;

namespace DiskGuard.Hardware.Detection;

/// <summary>
/// Reads the negotiated PCIe link of a disk's bus.
/// </summary>
/// <remarks>
/// The link properties live on the parent PCI device instance — the device whose
/// instance ID starts with <c>PCI\</c> — and carry <c>DEVPKEY_PciDevice_CurrentLinkSpeed</c> /
/// <c>_LinkWidth</c> (the negotiated values) and <c>_MaxLinkSpeed</c> /
/// <c>_MaxLinkWidth</c> (the controller's capability).
/// </remarks>
public static class PcieLinkReader
{
    private static readonly Guid PciDevice = new("3AB22E31-8264-4B4E-9AF5-A8D2D8E33E62");
    private static readonly Native.DevPropKey CurrentLinkSpeed = new(PciDevice, 9);
    private static readonly Native.DevPropKey CurrentLinkWidth = new(PciDevice, 10);
    private static readonly Native.DevPropKey MaxLinkSpeed = new(PciDevice, 11);
    private static readonly Native.DevPropKey MaxLinkWidth = new(PciDevice, 12);

    public static InterfaceLink? Read(uint diskDevInst)
    {

        uint current = diskDevInst;

        // The PCI ancestor is a few parents up; bail after a handful.
        for (int depth = 0; depth < 5; depth++)
        {
            // A failed parent lookup, such as at the root of the tree, ends the search with no
            // result.
            if (Native.CM_Get_Parent(out uint parent, current, 0) != 0)
                return null;

            current = parent;
            string? instanceId = DiskEnumerator.GetInstanceId(current);
            if (instanceId is null || !instanceId.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase))
                continue;

            uint? currentSpeed = ReadUInt32(current, CurrentLinkSpeed);
            uint? maxSpeed = ReadUInt32(current, MaxLinkSpeed);
            uint? currentWidth = ReadUInt32(current, CurrentLinkWidth);
            uint? maxWidth = ReadUInt32(current, MaxLinkWidth);

            // The first PCI ancestor decides the result: if it has none of the four properties,
            // the walk does not continue further up.
            if (currentSpeed is null && maxSpeed is null && currentWidth is null && maxWidth is null)
                return null;

            return new InterfaceLink(
                LinkKind.Pcie,
                Generation(currentSpeed),
                Lanes(currentWidth),
                Generation(maxSpeed),
                Lanes(maxWidth));
        }

        return null;

        // A speed value is used directly as the generation when it is 1 to 6, so 4 gives
        // generation 4 while 0 or 7 give null. Widths from 1 to 32 lanes are kept.
        static int? Generation(uint? speed) => speed is >= 1 and <= 6 ? (int)speed.Value : null;
        static int? Lanes(uint? width) => width is >= 1 and <= 32 ? (int)width.Value : null;
    }

    private static unsafe uint? ReadUInt32(uint devInst, Native.DevPropKey key)
    {
        uint value = 0;
        int size = sizeof(uint);
        // The property must come back exactly four bytes long. A failed call or any other size
        // gives null.
        if (Native.CM_Get_DevNode_Property(devInst, in key, out _, &value, ref size, 0) != 0 || size != sizeof(uint))
            return null;
        return value;
    }
}
