/*
 * Classifies a drive by media, bus, notices, features, BitLocker state, link type and partition
 * style, giving the rest of the library a shared vocabulary.
 */
namespace DiskGuard.Core.Models;

/// <summary>媒体種別。</summary>
public enum MediaKind { Unknown, Hdd, Ssd }

/// <summary>バス種別。</summary>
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

/// <summary>ドライブに関する通知の種別。</summary>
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

/// <summary>機能種別。</summary>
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

/// <summary>暗号化状態（BitLocker）。</summary>
public enum BitLockerState { Unknown, NotEncrypted, Encrypted, EncryptedLocked, InProgress }

/// <summary>リンク種別。</summary>
public enum LinkKind { Pcie, Sata }

/// <summary>パーティション方式。</summary>
public enum PartitionStyle { Raw, Mbr, Gpt }
