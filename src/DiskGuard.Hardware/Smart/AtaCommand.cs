/*
 * One ATA command as its task-file registers: command, features, sector count and the three LBA
 * bytes. The SMART commands (B0h) carry the signature 4Fh/C2h in LBA mid and high and pick the
 * action through the features register. A command either returns one 512-byte sector or no data.
 */
namespace DiskGuard.Hardware.Smart;

public sealed record AtaCommand(
    byte Command,
    byte Features = 0,
    byte SectorCount = 0,
    byte LbaLow = 0,
    byte LbaMid = 0,
    byte LbaHigh = 0)
{
    public const byte SmartOpcode = 0xB0;
    public const byte IdentifyOpcode = 0xEC;

    /// <summary>IDENTIFY DEVICE: 512 bytes of identity and capabilities.</summary>
    public static AtaCommand Identify { get; } = new(IdentifyOpcode, SectorCount: 1);

    /// <summary>SMART READ DATA (D0h): attribute values and self-test status.</summary>
    public static AtaCommand SmartReadData { get; } = Smart(0xD0);

    /// <summary>SMART READ THRESHOLDS (D1h).</summary>
    public static AtaCommand SmartReadThresholds { get; } = Smart(0xD1);

    /// <summary>SMART READ LOG (D5h) of the SMART self-test log, log address 06h.</summary>
    public static AtaCommand SmartReadSelfTestLog { get; } = Smart(0xD5, lbaLow: 0x06);

    /// <summary>
    /// SMART EXECUTE OFF-LINE IMMEDIATE (D4h) with the subcommand in LBA low: 1 short, 2 extended,
    /// 7Fh abort.
    /// </summary>
    public static AtaCommand SmartExecuteOffline(byte subcommand) => Smart(0xD4, lbaLow: subcommand, dataIn: false);

    private static AtaCommand Smart(byte feature, byte lbaLow = 0, bool dataIn = true) =>
        new(SmartOpcode, feature, (byte)(dataIn ? 1 : 0), lbaLow, 0x4F, 0xC2);
}
