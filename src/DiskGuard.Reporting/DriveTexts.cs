/*
 * Builds the sentences that describe a drive for the reports and the App: its feature list, its
 * rotation rate, each health factor with its penalty, and each configuration finding. Every text
 * comes from a key built from the enum member (Feature_, Factor_, Finding_) with the same
 * arguments for every member of one enum, so each catalog text picks the placeholders it needs.
 */
using DiskGuard.Core.Database;
using DiskGuard.Core.Health;
using DiskGuard.Core.Models;

namespace DiskGuard.Reporting;

/// <summary>Localized descriptions of drive properties, health factors and findings.</summary>
public static class DriveTexts
{
    /// <summary>
    /// The supported features, comma-separated, a switched-off one marked as such; a dash when the
    /// drive reports none.
    /// </summary>
    public static string Features(ITextSource t, PhysicalDrive drive)
    {
        var names = (drive.Identity?.Features ?? []).Where(f => f.Supported)
            .Select(f => f.Enabled == false
                ? t.Format("Feature_Disabled", t[$"Feature_{f.Kind}"])
                : t[$"Feature_{f.Kind}"])
            .ToList();
        return names.Count == 0 ? "—" : string.Join(", ", names);
    }

    /// <summary>
    /// Rotation rate: a dash when unknown, the SSD text for 1 (the ATA "non-rotating" value, which
    /// NVMe identities carry too) or 0, otherwise the RPM.
    /// </summary>
    public static string Rotation(ITextSource t, int? rpm) => rpm switch
    {
        null => "—",
        0 or 1 => t["Rotation_Ssd"],
        { } r => t.Format("Rotation_Rpm", r),
    };

    /// <summary>
    /// The factor's sentence. Arguments: {0} the count or value, {1} the temperature, {2} the
    /// attribute name, {3} the attribute id, {4} the date errors are counted from.
    /// </summary>
    public static string Factor(Formatter fmt, AttributeDatabase db, HealthFactor f)
    {
        ITextSource t = fmt.Text;
        string attribute = f.AttributeKey is null ? "" : db.GetText(f.AttributeKey, t.Culture).Name;
        return t.Format($"Factor_{f.Kind}", f.Value, fmt.Temperature(f.Celsius), attribute,
            f.AttributeId ?? "", f.Since?.LocalDateTime.ToString("g", t.Culture) ?? "");
    }

    /// <summary>
    /// The finding's sentence. Arguments: {0} current link, {1} maximum link, {2} partition
    /// number, {3} partition offset in bytes, {4} volume, {5} used percent.
    /// </summary>
    public static string Finding(ITextSource t, ConfigFinding f)
        => t.Format($"Finding_{f.Kind}", f.Current, f.Maximum, f.PartitionNumber, f.OffsetBytes, f.Volume, f.Percent);

    /// <summary>The penalty in points with a minus sign, or empty for a factor without one.</summary>
    public static string PenaltyText(ITextSource t, HealthFactor f)
        => f.Penalty > 0 ? t.Format("Health_Penalty", f.Penalty) : "";
}
