/*
 * Wraps one S.M.A.R.T. row for a bound table. Readings, sort keys and status looks are read
 * straight from the row on every get. The localized texts and the raw-value display are held in
 * observable properties and stay empty until Refresh runs. Refresh takes its names and
 * descriptions from the attribute database in the current culture, formats values through the
 * formatter, and looks up status, reason and note words by key. Call it after construction and
 * again whenever the language or raw format changes, so the table updates.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DiskGuard.App.Localization;
using DiskGuard.App.Services;
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Database;
using DiskGuard.Core.Decoding;
using DiskGuard.Data;

namespace DiskGuard.App.ViewModels;

/// <summary>One S.M.A.R.T. attribute, as the table shows it.</summary>
/// <remarks>
/// Name and parameter labels live in the attribute database, so they follow the
/// language.
/// </remarks>
public sealed partial class SmartRowViewModel : ObservableObject
{
    /// <summary>
    /// Both are used only by Refresh; the row itself never changes after construction.
    /// </summary>
    private readonly ValueFormatter       _formatter;
    private readonly AttributeDatabase    _db;

    public SmartRowViewModel(
        SmartRow           row,
        ValueFormatter     formatter,
        AttributeDatabase  db)
    {
        Row       = row;
        _formatter = formatter;
        _db        = db;
    }

    /// <summary>The underlying S.M.A.R.T. row.</summary>
    public SmartRow Row { get; }

    public string  Id         => Row.Id;
    public int     SortOrder  => Row.SortOrder;

    /// <summary>
    /// A missing reading shows as a dash. Present ones use the invariant culture so the digits
    /// never change with the language; for example, 100 stays "100".
    /// </summary>
    public string Current   => Row.Current   is { } c ? c.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";
    public string Worst     => Row.Worst     is { } w ? w.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";
    public string Threshold => Row.Threshold is { } t ? t.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// Short name, already placed in its language — set by <see cref="Refresh"/>.
    /// </summary>
    [ObservableProperty]
    public partial string Name { get; private set; } = "";

    /// <summary>Raw value in the current display format — set by <see cref="Refresh"/>.</summary>
    [ObservableProperty]
    public partial string RawDisplay { get; private set; } = "";

    /// <summary>
    /// One word for the row's condition. Follows the language, like the rest of
    /// the interface.
    /// </summary>
    [ObservableProperty]
    public partial string StatusText { get; private set; } = "";

    /// <summary>
    /// Why the attribute is noteworthy, in words. Null when the row carries no
    /// reason.
    /// </summary>
    [ObservableProperty]
    public partial string? ReasonText { get; private set; }

    /// <summary>A note about the drive's own count, not its condition. Null when none.</summary>
    [ObservableProperty]
    public partial string? NoteText { get; private set; }

    /// <summary>
    /// The attribute's own description in its definition, in the current
    /// language. Filled in by <see cref="Refresh"/>.
    /// </summary>
    [ObservableProperty]
    public partial string What { get; private set; } = "";

    /// <summary>
    /// The attribute's own words on what a raised value means.
    /// </summary>
    [ObservableProperty]
    public partial string? Critical { get; private set; }

    /// <summary>The attribute's own words on what to do about it.</summary>
    [ObservableProperty]
    public partial string? Action { get; private set; }

    /// <summary>
    /// The decoding read in words. Kept out of <see cref="RawDisplay"/>.
    /// </summary>
    [ObservableProperty]
    public partial string? DecodedText { get; private set; }

    /// <summary>Numeric value for sorting by Current.</summary>
    public int CurrentSort => Row.Current ?? -1;

    /// <summary>Numeric value for sorting by Worst.</summary>
    public int WorstSort   => Row.Worst   ?? -1;

    /// <summary>Numeric value for sorting by Threshold.</summary>
    public int ThresholdSort => Row.Threshold ?? -1;

    /// <summary>Numeric value for sorting by Raw.</summary>
    public double RawSort  => (double)Row.Raw;

    /// <summary>Severity as a number, for sorting.</summary>
    public int SeveritySort => (int)Row.Severity;

    /// <summary>
    /// This compares the enum's numeric values, so it depends on the order in which Severity's
    /// members are declared.
    /// </summary>
    public bool IsConspicuous => Row.Severity > Severity.Ok;

    /// <summary>The verdict's key, for colouring the row in the id column.</summary>
    public string StatusKey => StatusVisuals.Key(Row.Severity);

    /// <summary>The verdict's symbol — paired with the colour.</summary>
    public string StatusGlyph => StatusVisuals.Glyph(Row.Severity);

    /// <summary>
    /// Every localized or format-dependent property is overwritten on each call, so calling it
    /// twice in a row is harmless.
    /// </summary>
    public void Refresh(RawValueFormat format)
    {
        LocalizationManager lm = LocalizationManager.Instance;
        // The text is looked up by the row's key rather than its id, in the culture the interface
        // currently uses.
        AttributeText       text = _db.GetText(Row.TextKey, lm.Culture);
        // When the row carries an argument, the database name is treated as a format pattern and
        // the argument is filled into it using the current culture's formatting.
        Name = Row.TextArgument is null
            ? text.Name
            : string.Format(lm.Culture, text.Name, Row.TextArgument);
        What     = text.What;
        Critical = text.Critical;
        Action   = text.Action;

        // The raw value depends on the chosen display format. The decoded reading is produced
        // separately, so it never mixes into the raw column.
        RawDisplay  = _formatter.RawValue(Row, format);
        DecodedText = _formatter.Decoded(Row.Decoded);

        // The key is built from the enum member's name; for example, Watch gives "Severity_Watch".
        // Renaming a member therefore changes which localized string is found.
        StatusText = lm[$"Severity_{Row.Severity}"];
        // A reason of None yields null rather than an empty word, so the view can leave the reason
        // out.
        ReasonText = Row.Reason == AssessmentReason.None
            ? null
            : lm[$"Reason_{Row.Reason}"];

        // Notes are about the count, not the condition, and say nothing of severity.
        NoteText = Row.Decoded.Note == DecodeNote.None
            ? null
            : lm[$"Note_{Row.Decoded.Note}"];
    }
}
