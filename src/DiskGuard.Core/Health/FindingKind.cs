/*
 * Names configuration and connection problems found on a drive, with separate kinds for USB and
 * removable cases.
 */
namespace DiskGuard.Core.Health;

/// <summary>Kind of configuration or connection finding for a drive.</summary>
public enum FindingKind
{
	SataLinkBelowMaxUsb,
	SataLinkBelowMax,
	PcieLinkReduced,
	TrimDisabled,
	PartitionMisaligned,
	WriteCacheDisabled,
	WriteCacheDisabledRemovable,
	SsdNearlyFull,
}
