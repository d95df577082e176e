/*
 * Classifies a drive by media, bus, notices, features, BitLocker state, link type and partition
 * style, giving the rest of the library a shared vocabulary.
 */
namespace DiskGuard.Core.Models;

/// <summary>Media kind.</summary>
public enum MediaKind { Unknown, Hdd, Ssd }

/// <summary>Bus kind.</summary>
public enum BusKind
{
    /// <summary>
    /// Bus type could not be determined.
    /// </summary>
    Unknown,
    Nvme,
    Sata,
    Ata,
    Usb,
    Scsi,
    Sas,
    Raid,
    StorageSpaces,
    Virtual,
    SdCard,
    Other,
}

/// <summary>Kind of a notice about a drive.</summary>
public enum DriveNoticeKind
{
    /// <summary>
    /// Notices explain why drive data may be limited, such as missing elevation, a RAID or virtual
    /// layer, or an adapter that passes no SMART.
    /// </summary>
    NotElevated,
    RaidController,
    StorageSpaces,
    VirtualDisk,
    NoSmartViaAdapter,
    SmartUnsupported,
}

/// <summary>Feature kind.</summary>
public enum FeatureKind
{
    Smart,
    Lba48,
    Trim,
    Ncq,
    Apm,
    Aam,
    DevSleep,
    WriteCache,
    Security,
    Sed,
    /// <summary>
    /// NVMe volatile write cache, kept apart from the ATA WriteCache feature.
    /// </summary>
    VolatileWriteCache,
    SelfTest,
}

/// <summary>Encryption state (BitLocker).</summary>
public enum BitLockerState { Unknown, NotEncrypted, Encrypted, EncryptedLocked, InProgress }

/// <summary>Link kind.</summary>
public enum LinkKind { Pcie, Sata }

/// <summary>Partition style.</summary>
public enum PartitionStyle { Raw, Mbr, Gpt }
