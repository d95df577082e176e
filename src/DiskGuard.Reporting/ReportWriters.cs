/*
 * Renders one ReportDocument in three forms without computing anything new. ToJson serializes the
 * model as it is, ToText lays it out as fixed-width plain text, and ToHtml builds a self-contained
 * printable page with inline styles. The text and HTML writers take their labels from an
 * ITextSource passed separately, so it should be in the same language the document was built in.
 * Nulls show as a dash in text and HTML through Row, Kv and H, while the JSON leaves them out.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DiskGuard.Reporting;

/// <summary>
/// Die drei Ausgabeformen aus demselben Berichtsmodell:
/// JSON (maschinenlesbar), Text und druckfähiges HTML (Benutzersprache).
/// </summary>
public static class ReportWriters
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string ToJson(ReportDocument doc) => JsonSerializer.Serialize(doc, Json);

    public static string ToText(ReportDocument doc, ITextSource t)
    {
        var sb = new StringBuilder();
        // The generation time is converted to the local time zone and printed in the short date
        // and time pattern of the report culture.
        sb.AppendLine($"{t["Report_Title"]} – {doc.Application} {doc.Version}");
        sb.AppendLine($"{doc.Generated.LocalDateTime.ToString("g", t.Culture)} · {doc.Copyright}");
        foreach (var d in doc.Drives)
        {
            sb.AppendLine();
            sb.AppendLine(new string('=', 72));
            sb.AppendLine($"{d.Model}  ({string.Join(" ", d.Letters)})");
            sb.AppendLine(new string('=', 72));
            // The score is appended only when one was delivered, e.g. "Good (92/100)"; otherwise
            // the status text stands alone.
            Row(t["Details_Health"], d.Score is { } s ? $"{d.StatusText} ({s}/100)" : d.StatusText);
            Row(t["Info_Firmware"], d.Firmware);
            Row(t["Info_Serial"], d.Serial ?? "••••••••");
            Row(t["Info_Capacity"], d.Capacity);
            Row(t["Info_Interface"], d.Bus);
            Row(t["Info_TransferMode"], d.TransferMode);
            Row(t["Info_Standard"], d.Standard);
            Row(t["Info_Features"], d.Features);
            Row(t["Info_Temperatures"], d.Temperature);
            Row(t["Info_PowerOnHours"], d.PowerOnHours?.ToString("N0", t.Culture));
            Row(t["Info_PowerCycles"], d.PowerCycles?.ToString("N0", t.Culture));
            Row(t["Info_HostReads"], d.HostReads);
            Row(t["Info_HostWrites"], d.HostWrites);
            Row(t["Info_LifeRemaining"], d.LifeRemainingPercent is { } lp ? $"{lp} %" : null);
            Row(t["Info_DataSource"], d.DataSource);
            // Penalties are right-aligned in four columns with a minus sign, e.g. 15 → " -15".
            // Factors without a penalty get a blank column, so all factor texts start at the same
            // position.
            foreach (var f in d.Factors)
                sb.AppendLine($"  {(f.Penalty > 0 ? "-" + f.Penalty : " "),4}  {f.Text}");
            foreach (var f in d.Findings)
                sb.AppendLine($"  [i]   {f.Text}");
            if (d.Attributes.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"ID  {t["Smart_Name"],-34} {"Cur",4} {"Wor",4} {"Thr",4}  {"Raw",-14} {t["Smart_FormatDecoded"]}");
                foreach (var a in d.Attributes)
                {
                    // Names longer than 34 characters are cut to 33 plus an ellipsis, which keeps
                    // the fixed columns aligned. Numbers use the invariant culture, and a missing
                    // value prints as "-".
                    string name = a.Name.Length > 34 ? a.Name[..33] + "…" : a.Name;
                    sb.AppendLine($"{a.Id,-3} {name,-34} {Num(a.Current),4} {Num(a.Worst),4} {Num(a.Threshold),4}  {a.RawHex,-14} {a.Decoded}");
                }
            }
        }
        return sb.ToString();

        // Labels are padded to 26 columns so values line up, and a missing value prints as an em
        // dash.
        void Row(string label, string? value) =>
            sb.AppendLine($"{label,-26}: {value ?? "—"}");
        static string Num(int? n) => n?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-";
    }

    public static string ToHtml(ReportDocument doc, ITextSource t)
    {
        var sb = new StringBuilder();
        // The double-dollar raw string keeps single braces as literal CSS and treats only double
        // braces as interpolations; every inserted value passes through H. The classes .Good to
        // .Ok match the status and severity names that the body emits as classes, so renaming an
        // enum member loses its colour. ".drive + .drive" starts every drive after the first on a
        // new printed page.
        sb.Append($$"""
            <!DOCTYPE html>
            <html lang="{{H(doc.Language)}}">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <meta name="generator" content="{{H(doc.Application)}} {{H(doc.Version)}}">
            <title>{{H(t["Report_Title"])}} – {{H(doc.Application)}}</title>
            <style>
              :root { --ink:#1c2128; --muted:#5f6874; --rule:#dde1e6; --band:#10253a; --good:#1f8a52; --info:#2563af; --watch:#8a6a00; --caution:#c45c14; --critical:#c42828; --unknown:#6e747c; }
              * { box-sizing: border-box; }
              body { font-family: "Segoe UI", Arial, sans-serif; color: var(--ink); margin: 32px; font-size: 13px; line-height: 1.45; background: #fff; }
              header { border-bottom: 3px solid var(--band); padding-bottom: 10px; margin-bottom: 18px; }
              h1 { font-size: 22px; margin: 0; } h2 { font-size: 18px; margin: 28px 0 6px; page-break-after: avoid; }
              h3 { font-size: 13px; text-transform: uppercase; letter-spacing: .04em; color: var(--muted); margin: 16px 0 6px; }
              .meta { color: var(--muted); }
              .badge { display: inline-block; padding: 2px 10px; border-radius: 12px; font-weight: 600; border: 1.5px solid currentColor; }
              .Good { color: var(--good); } .Info { color: var(--info); } .Watch { color: var(--watch); } .Caution { color: var(--caution); } .Critical { color: var(--critical); } .Unknown { color: var(--unknown); } .Ok { color: var(--good); }
              table { border-collapse: collapse; width: 100%; margin: 4px 0 8px; }
              th, td { text-align: left; padding: 4px 8px; border-bottom: 1px solid var(--rule); vertical-align: top; }
              th { background: #f3f5f7; font-size: 12px; }
              td.num { text-align: right; font-variant-numeric: tabular-nums; }
              .kv td:first-child { color: var(--muted); width: 220px; }
              .drive { page-break-inside: avoid; }
              .drive + .drive { page-break-before: always; }
              footer { margin-top: 32px; border-top: 1px solid var(--rule); padding-top: 8px; color: var(--muted); font-size: 11px; }
              code { font-family: Consolas, monospace; }
              @media print { body { margin: 12mm; } a { color: inherit; text-decoration: none; } }
            </style>
            </head>
            <body>
            <header>
              <h1>{{H(t["Report_Title"])}}</h1>
              <div class="meta">{{H(doc.Application)}} {{H(doc.Version)}} · {{H(doc.Generated.LocalDateTime.ToString("f", t.Culture))}}</div>
            </header>
            """);
        foreach (var d in doc.Drives)
        {
            sb.Append($"<section class=\"drive\"><h2>{H(d.Model)} <span class=\"meta\">{H(string.Join(" ", d.Letters))}</span></h2>");
            string score = d.Score is { } s ? $" · {s} / 100" : "";
            // The raw status name is the CSS class that colours the badge, and the score, if any,
            // is appended inside the badge.
            sb.Append($"<p><span class=\"badge {H(d.Status)}\">{H(d.StatusText)}{H(score)}</span></p>");
            // Notices use the grey Unknown style.
            foreach (var n in d.Notices) sb.Append($"<p class=\"Unknown\">{H(n)}</p>");
            sb.Append("<table class=\"kv\">");
            Kv(t["Info_Model"], d.Model);
            Kv(t["Info_Firmware"], d.Firmware);
            Kv(t["Info_Serial"], d.Serial ?? "••••••••");
            Kv(t["Info_Capacity"], d.Capacity);
            Kv(t["Info_Interface"], d.Bus);
            Kv(t["Info_TransferMode"], d.TransferMode);
            Kv(t["Info_Standard"], d.Standard);
            Kv(t["Info_Features"], d.Features);
            Kv(t["Info_Temperatures"], d.Temperature);
            Kv(t["Info_PowerOnHours"], d.PowerOnHours?.ToString("N0", t.Culture));
            Kv(t["Info_PowerCycles"], d.PowerCycles?.ToString("N0", t.Culture));
            Kv(t["Info_HostReads"], d.HostReads);
            Kv(t["Info_HostWrites"], d.HostWrites);
            Kv(t["Info_RotationRate"], d.Rotation);
            Kv(t["Info_LifeRemaining"], d.LifeRemainingPercent is { } lp ? $"{lp} %" : null);
            Kv(t["Info_DataSource"], d.DataSource);
            sb.Append("</table>");

            sb.Append($"<h3>{H(t["Health_Title"])}</h3>");
            // With no factors, a positive message replaces the table. Otherwise each penalty uses
            // the Unicode minus sign and takes the factor's severity as its colour class.
            if (d.Factors.Count == 0)
                sb.Append($"<p class=\"Good\">{H(t["Health_NoFactors"])}</p>");
            else
            {
                sb.Append("<table>");
                foreach (var f in d.Factors)
                    sb.Append($"<tr><td class=\"num {H(f.Severity)}\">{(f.Penalty > 0 ? "−" + f.Penalty : "")}</td><td>{H(f.Text)}</td></tr>");
                sb.Append("</table>");
            }

            // The lifetime section appears only when an estimate exists.
            if (d.Lifetime is { } l)
                sb.Append($"<h3>{H(t["Life_Title"])}</h3><p><strong>{H(l.Headline)}</strong> · {H(t["Life_Confidence"])}: {H(l.Confidence)}<br><span class=\"meta\">{H(l.Basis)}</span></p>");

            sb.Append($"<h3>{H(t["Config_Title"])}</h3>");
            // The all-good message appears only when there are no findings; each finding is
            // coloured by its severity.
            if (d.Findings.Count == 0)
                sb.Append($"<p class=\"Good\">{H(t["Config_AllGood"])}</p>");
            foreach (var f in d.Findings)
                sb.Append($"<p class=\"{H(f.Severity)}\">{H(f.Text)}</p>");

            if (d.Volumes.Count > 0)
            {
                sb.Append($"<h3>{H(t["Volumes_Title"])}</h3><table><tr><th>{H(t["Volumes_Drive"])}</th><th>{H(t["Volumes_Label"])}</th><th>{H(t["Volumes_FileSystem"])}</th><th>{H(t["Volumes_Size"])}</th><th>{H(t["Volumes_Free"])}</th><th>{H(t["Volumes_Used"])}</th><th>{H(t["Volumes_BitLocker"])}</th></tr>");
                // Volumes without letters show the localized no-letter text instead of a dash.
                foreach (var v in d.Volumes)
                    sb.Append($"<tr><td>{H(string.IsNullOrEmpty(v.Letters) ? t["Volumes_NoLetter"] : v.Letters)}</td><td>{H(v.Label)}</td><td>{H(v.FileSystem)}</td><td class=\"num\">{H(v.Size)}</td><td class=\"num\">{H(v.Free)}</td><td class=\"num\">{H(v.UsedPercent)}</td><td>{H(v.BitLocker)}</td></tr>");
                sb.Append("</table>");
            }

            if (d.Attributes.Count > 0)
            {
                sb.Append($"<h3>{H(t["Smart_Title"])}</h3><table><tr><th>{H(t["Smart_Id"])}</th><th>{H(t["Smart_Name"])}</th><th>{H(t["Smart_Current"])}</th><th>{H(t["Smart_Worst"])}</th><th>{H(t["Smart_Threshold"])}</th><th>{H(t["Smart_FormatHex"])}</th><th>{H(t["Smart_FormatDecoded"])}</th><th>{H(t["Smart_Status"])}</th></tr>");
                foreach (var a in d.Attributes)
                    sb.Append($"<tr><td><code>{H(a.Id)}</code></td><td>{H(a.Name)}</td><td class=\"num\">{a.Current}</td><td class=\"num\">{a.Worst}</td><td class=\"num\">{a.Threshold}</td><td><code>{H(a.RawHex)}</code></td><td>{H(a.Decoded)}</td><td class=\"{H(a.Severity)}\">{H(a.SeverityText)}</td></tr>");
                sb.Append("</table>");
            }
            sb.Append("</section>");
        }
        sb.Append($"<footer>{H(doc.Application)} v{H(doc.Version)} · {H(doc.Copyright)}</footer>\n</body>\n</html>");
        return sb.ToString();

        // A null value becomes an em dash through H.
        void Kv(string label, string? value) =>
            sb.Append($"<tr><td>{H(label)}</td><td>{H(value)}</td></tr>");
    }

    /// <summary>
    /// Every null becomes an em dash before encoding, so callers never test for null. HtmlEncode
    /// escapes &lt;, &gt;, &amp; and quotes, so the same call serves element text and quoted
    /// attribute values such as class names.
    /// </summary>
    internal static string H(string? s) => WebUtility.HtmlEncode(s ?? "—");
}
