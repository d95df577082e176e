/*
 * Lays out a multi-page A4 certificate for one drive with PDFsharp and saves it to a path. Create
 * reads the drive's view model, loads its latest benchmark, signs a fact set into an optional
 * verification URL, and then drives a private Writer. The Writer owns the current page graphics
 * and a vertical cursor Y, adds pages whenever a block would cross the bottom limit, and stamps
 * every footer at the end. ConfigureFonts must run before any XFont is built. Finish must be the
 * last drawing call before the document is saved.
 */
using DiskGuard.App.Localization;
using DiskGuard.App.ViewModels;
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Benchmark;
using DiskGuard.Core.Certificates;
using DiskGuard.Data;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using QRCoder;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DiskGuard.App.Services;

/// <summary>
/// Creates a Condition and Provenance Certificate for one drive as a professional PDF: cover page, SMART-derived condition
/// assessment with a 0–100 condition score, Deep Life Profile, starter-configuration findings, benchmark results and the full
/// SMART table. Laid out with PDFsharp.
/// </summary>
public sealed class CertificateService(HistoryStore history)
{
    /// <summary>
    /// Guards the check-and-set of _fontsConfigured, so that concurrent Create calls install at
    /// most one font resolver.
    /// </summary>
    private static readonly Lock FontLock = new();
    private static readonly XColor Ink = XColor.FromArgb(255, 28, 33, 40);
    private static readonly XColor Muted = XColor.FromArgb(255, 96, 104, 116);
    private static readonly XColor Rule = XColor.FromArgb(255, 220, 224, 229);
    private static readonly XColor Band = XColor.FromArgb(255, 16, 37, 58);    // dark navy
    private static readonly XColor Accent = XColor.FromArgb(255, 24, 140, 128); // teal
    private static readonly XColor Gold = XColor.FromArgb(255, 200, 150, 30);
    private static readonly XColor Zebra = XColor.FromArgb(255, 246, 248, 250);

    /// <summary>
    /// Read and written only inside the FontLock scope.
    /// </summary>
    private static bool _fontsConfigured;

    /// <summary>
    /// A4 is 595.28 × 841.89 points, so ContentWidth works out to 595.28 − 92 = 503.28 points.
    /// </summary>
    private const double PageWidth = 595.28;   // A4 in points
    private const double PageHeight = 841.89;
    private const double Margin = 46;
    private const double ContentWidth = PageWidth - 2 * Margin;
    /// <summary>
    /// Footers sit at y = 801.89. EnsureSpace stops content at 791.89, which leaves a gap of about
    /// 10 points above the footer rule.
    /// </summary>
    private const double FooterTop = PageHeight - 40;

    // Draws on one PDF page at a time. New pages are built as they come and their footers are stamped afterwards,
    // once the page count is known.
    private sealed class Writer(PdfDocument doc, LocalizationManager l, string number, DateTimeOffset issued)
    {
        /// <summary>
        /// Keeps every page created so far, so that Finish can revisit them once the total page
        /// count is known.
        /// </summary>
        private readonly List<PdfPage> _pages = [];
        /// <summary>
        /// Caches one XFont per size and style pair, so that repeated F calls reuse the same font
        /// object.
        /// </summary>
        private readonly Dictionary<(double Size, XFontStyleEx Style), XFont> _fonts = [];

        /// <summary>
        /// Null until the first NewPage call. Every drawing and measuring method, Wrap included,
        /// therefore needs NewPage to have run first.
        /// </summary>
        public XGraphics G { get; private set; } = null!;
        /// <summary>
        /// Vertical cursor in page points with a top-left origin. Each drawing helper reads it and
        /// advances it past what it drew.
        /// </summary>
        public double Y { get; set; }

        /// <summary>A clickable rectangle (top-left origin, page points) on the last created page.</summary>
        public void Link(XRect rect, string url)
            => _pages[^1].AddWebLink(new PdfRectangle(new XRect(rect.X, PageHeight - rect.Bottom, rect.Width, rect.Height)), url);

        public XFont F(double size, XFontStyleEx style = XFontStyleEx.Regular)
        {
            if (!_fonts.TryGetValue((size, style), out var font))
                _fonts[(size, style)] = font = new XFont("Segoe UI", size, style);
            return font;
        }

        public void NewPage()
        {
            // Each page gets its own XGraphics. Disposing the previous one closes that page's
            // content before the next page starts.
            G?.Dispose();   // finalize the previous page's content stream
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(PageWidth);
            page.Height = XUnit.FromPoint(PageHeight);
            _pages.Add(page);
            G = XGraphics.FromPdfPage(page);

            G.DrawRectangle(new XSolidBrush(Band), 0, 0, PageWidth, 28);
            G.DrawRectangle(new XSolidBrush(Gold), 0, 28, PageWidth, 2);
            G.DrawString("DiskGuard AI · " + l["Cert_Title"], F(9, XFontStyleEx.Bold), XBrushes.White, new XRect(Margin, 0, 300, 28), XStringFormats.CenterLeft);
            G.DrawString(number, F(9), new XSolidBrush(XColor.FromArgb(255, 246, 213, 122)), new XRect(PageWidth - Margin - 200, 0, 200, 28), XStringFormats.CenterRight);
            // Every page starts with the 30-point header band (28 navy plus 2 gold), and the
            // cursor resets to 50.
            Y = Margin + 4;
        }

        /// <summary>Starts a new page when less than <paramref name="height"/> is left; returns whether it did.</summary>
        public bool EnsureSpace(double height)
        {
            // Example: with Y = 780 and a 15-point row, 795 is greater than 791.89, so a new page
            // opens and Y becomes 50.
            if (Y + height <= PageHeight - 50)
                return false;
            NewPage();
            return true;
        }

        public void Section(string title)
        {
            // Asks for 48 points so that a heading is never left alone at the bottom of a page,
            // apart from its first content.
            EnsureSpace(48);
            Y += 12;
            G.DrawString(title, F(12, XFontStyleEx.Bold), new XSolidBrush(Band), new XRect(Margin, Y, ContentWidth, 16), XStringFormats.TopLeft);
            Y += 18;
            G.DrawLine(new XPen(Accent, 1.2), Margin, Y, Margin + 40, Y);
            G.DrawLine(new XPen(Rule, 0.6), Margin + 40, Y, PageWidth - Margin, Y);
            Y += 6;
        }

        /// <summary>
        /// Wraps at the left margin from the current Y.
        /// </summary>
        public void Text(string text, XFont font, XColor color, double width) => Wrapped(text, font, color, Margin, Y, width);

        /// <summary>
        /// Moves Y to the given y and then advances it one line at a time. Each line checks for
        /// space, so long text continues on a new page at the same x.
        /// </summary>
        public void Wrapped(string text, XFont font, XColor color, double x, double y, double width)
        {
            // For example, 9.5-point text gives 12.54-point lines.
            var lineHeight = font.Size * 1.32;
            Y = y;
            foreach (var line in Wrap(text, font, width))
            {
                EnsureSpace(lineHeight);
                G.DrawString(line, font, new XSolidBrush(color), new XRect(x, Y, width, lineHeight), XStringFormats.TopLeft);
                Y += lineHeight;
            }
        }

        /// <summary>
        /// Breaks on '\n' into paragraphs, then greedily adds space-separated words while the
        /// measured width fits. Runs of spaces collapse into one. A single word wider than the
        /// column stays unbroken on its own line. An empty paragraph still yields one empty line,
        /// which takes up vertical space.
        /// </summary>
        private List<string> Wrap(string text, XFont font, double width)
        {
            var lines = new List<string>();
            foreach (var paragraph in text.Split('\n'))
            {
                var line = new StringBuilder();
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var candidate = line.Length == 0 ? word : $"{line} {word}";
                    // The line.Length > 0 guard makes sure the first word of a line is always
                    // placed, even when it overflows.
                    if (line.Length > 0 && G.MeasureString(candidate, font).Width > width)
                    {
                        lines.Add(line.ToString());
                        line.Clear().Append(word);
                    }
                    else line.Clear().Append(candidate);
                }
                lines.Add(line.ToString());
            }
            return lines;
        }

        /// <summary>Label / value rows in a label column and a wrapping value column, with zebra striping.</summary>
        public void KeyValueTable(IReadOnlyList<InfoItem> items)
        {
            // The label column is 165 points wide. Values get 503.28 − 165 − 12 = 326.28 points in
            // which to wrap.
            const double labelWidth = 165, valueWidth = ContentWidth - labelWidth - 12;
            var font = F(9.5);
            var shaded = false;
            foreach (var item in items)
            {
                var lines = Wrap(item.Value, font, valueWidth);
                // A row is sized to its wrapped value plus 6 points of padding. Two lines give 2 ×
                // 12.54 + 6 = 31.08 points, and the whole row stays on one page.
                var rowHeight = Math.Max(lines.Count, 1) * 9.5 * 1.32 + 6;
                EnsureSpace(rowHeight);
                if (shaded)
                    G.DrawRectangle(new XSolidBrush(Zebra), Margin, Y, ContentWidth, rowHeight);
                // Striping starts unshaded, so the second, fourth and later rows get the zebra
                // fill.
                shaded = !shaded;

                G.DrawString(item.Label, font, new XSolidBrush(Muted), new XRect(Margin + 6, Y + 3, labelWidth, 14), XStringFormats.TopLeft);
                var textY = Y + 3;
                foreach (var line in lines)
                {
                    G.DrawString(line, font, new XSolidBrush(Ink), new XRect(Margin + labelWidth, textY, ContentWidth - labelWidth, 14), XStringFormats.TopLeft);
                    textY += 9.5 * 1.32;
                }
                Y += rowHeight;
            }
        }

        /// <summary>One table row; <paramref name="header"/> renders the dark column-header row.</summary>
        public void TableRow(IReadOnlyList<string> cells, IReadOnlyList<double> widths, bool header = false, string? statusKey = null)
        {
            // Rows are a fixed 15 points high. The header row is filled navy, and body rows get a
            // hairline underneath instead.
            EnsureSpace(15);
            if (header)
                G.DrawRectangle(new XSolidBrush(Band), Margin, Y, widths.Sum(), 15);
            else
                G.DrawLine(new XPen(Rule, 0.4), Margin, Y + 15, Margin + widths.Sum(), Y + 15);

            var x = Margin;
            // Cells beyond the number of widths are dropped. The column widths alone decide the
            // table width.
            for (var i = 0; i < cells.Count && i < widths.Count; i++)
            {
                var font = header ? F(8, XFontStyleEx.Bold) : F(8);
                var color = header ? XColors.White
                    : (i == cells.Count - 1 && statusKey != null ? StatusColor(statusKey) : Ink);
                var text = Fit(cells[i], font, widths[i] - 6);
                G.DrawString(text, font, new XSolidBrush(color), new XRect(x + 3, Y, widths[i] - 6, 15), XStringFormats.CenterLeft);
                x += widths[i];
            }
            Y += 15;
        }

        /// <summary>
        /// Trims one character at a time until the text plus an ellipsis fits. At least one
        /// character is always kept, even if it still overflows.
        /// </summary>
        private string Fit(string text, XFont font, double width)
        {
            if (G.MeasureString(text, font).Width <= width)
                return text;
            while (text.Length > 1 && G.MeasureString(text + "…", font).Width > width)
                text = text[..^1];
            return text + "…";
        }

        /// <summary>Closes the last page and stamps every page's footer (version, page number, issue date). Called once the
        /// content is done.</summary>
        public void Finish()
        {
            // Closes the last page's content. The footers below are then appended on top of the
            // finished content of every page.
            G.Dispose();
            for (var i = 0; i < _pages.Count; i++)
            {
                using var overlay = XGraphics.FromPdfPage(_pages[i], XGraphicsPdfPageOptions.Append);
                overlay.DrawLine(new XPen(Rule, 0.6), Margin, FooterTop, PageWidth - Margin, FooterTop);
                var systemLine = "DiskGuard AI v" + AppInfo.Version + " · © 2026 Jordan Vale · jordanvale.example";
                overlay.DrawString(systemLine, F(7.5), new XSolidBrush(Muted), new XRect(Margin, FooterTop + 6, 400, 12), XStringFormats.TopLeft);
                // "Cert_Page" receives the one-based page number, the total page count and the
                // issue date in the short date format of the current culture.
                overlay.DrawString(l.Format("Cert_Page", i + 1, _pages.Count, issued.LocalDateTime.ToString("d", l.Culture)),
                    F(7.5), new XSolidBrush(Muted), new XRect(PageWidth - Margin - 200, FooterTop + 6, 200, 12), XStringFormats.TopRight);
            }
        }
    }

    public void Create(DriveViewModel drive, string path)
    {
        // Must come first, because the Writer creates XFont instances from the very first page
        // onward.
        ConfigureFonts();
        var l = LocalizationManager.Instance;
        var issued = DateTimeOffset.Now;
        // The same issue instant feeds the number, the signed facts, the footers and the seal
        // year, so they all agree.
        var number = CertificateNumber(drive.Key, issued, drive.Health.Score);

        BenchmarkRecord? bench;
        // Only the single most recent benchmark is used. SQLite and IO failures count as "no
        // benchmark", while any other exception propagates.
        try { bench = history.LoadBenchmarks(drive.Key, 1).FirstOrDefault(); }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException) { bench = null; }

        using var doc = new PdfDocument();
        doc.Info.Title = l["Cert_Title"] + " – " + drive.Model;
        doc.Info.Author = "Jordan Vale – DiskGuard AI";
        doc.Info.Subject = number;
        doc.Info.Creator = "DiskGuard AI " + AppInfo.Version + " – © 2026 Jordan Vale – https://jordanvale.example";

        // Optional signature, printed as a QR verification link. If signing isn't configured or fails, the certificate
        // is simply created without verification.
        var token = CertificateSigning.Sign(Facts(drive, number, issued));
        // A null token leaves verifyUrl null. That removes the signed hint, the QR code and its
        // links, and shrinks the space reserved for the declaration block.
        var verifyUrl = token is null ? null : CertificateToken.VerificationUrl(token, CertificateToken.LanguageSlug(l.Culture.Name));

        var w = new Writer(doc, l, number, issued);
        // The verdict seal (variant and rendering live in SealRenderer).
        var seal = SealRenderer.VariantFor(drive.Health.Status);
        var certified = seal == SealVariant.Certified;
        var sealCaption = l[certified ? "Cert_SealCertified" : "Cert_SealInspected"].ToUpper(l.Culture);
        // The seal PNG is rendered once and drawn twice: on the cover page and again beside the
        // signature at the end.
        var sealPng = SealRenderer.RenderPng(seal,
            sealCaption,
            drive.Health.Score is int score ? $"{score} / 100" : "– / 100",
            $"DiskGuard AI · {issued.Year}", l[certified ? "Cert_SealCertified" : "Cert_SealInspected"].ToUpper(l.Culture), 700);

        w.NewPage();
        using (var sealStream = new MemoryStream(sealPng))
        using (var sealImage = XImage.FromStream(sealStream))
            w.G.DrawImage(sealImage, PageWidth - Margin - 150, 40, 150, 150);

        // The title starts at 112 points and is narrowed by 160 points, so it stays clear of the
        // 150-point seal column at the right, which spans y 40 to 190.
        w.Y = 112;
        w.Text(l["Cert_Title"], w.F(22, XFontStyleEx.Bold), Ink, ContentWidth - 160);
        w.Y += 4;
        w.Text(l.Format("Cert_Subtitle", drive.Model), w.F(11), Muted, ContentWidth - 160);
        w.Y += 6;
        w.Text(l.Format("Cert_NumberLine", number, issued.LocalDateTime.ToString("f", l.Culture)), w.F(9), Muted, ContentWidth - 160);
        if (verifyUrl != null)
        {
            var verifyTop = w.Y + 3;
            w.Wrapped(l["Cert_SignedHint"], w.F(9, XFontStyleEx.Bold), Accent, Margin, verifyTop, ContentWidth - 160);
            // The clickable area covers exactly the wrapped hint, from its top down to where
            // Wrapped left Y.
            w.Link(new XRect(Margin, verifyTop, ContentWidth - 160, w.Y - verifyTop), verifyUrl);
        }
        // Forces the result card to start at y 206 or lower, so it always clears the seal's bottom
        // edge at 190.
        w.Y = Math.Max(w.Y, 200) + 6;

        // Condition result card
        const double cardHeight = 74;
        // The card has a fixed height of 74 points. The cursor is reset below it afterwards,
        // whatever the verdict text used.
        var cardTop = w.Y;
        var statusColor = StatusColor(drive.StatusKey);
        w.G.DrawRoundedRectangle(new XPen(statusColor, 1.5), new XSolidBrush(XColor.FromArgb(18, statusColor.R, statusColor.G, statusColor.B)), Margin, w.Y, ContentWidth, cardHeight, 12, 12);
        w.G.DrawString(drive.Health.Score is { } s ? s.ToString(CultureInfo.InvariantCulture) : "–", w.F(40, XFontStyleEx.Bold), new XSolidBrush(statusColor),
            new XRect(Margin + 18, w.Y + 8, 110, 50), XStringFormats.CenterLeft);
        w.G.DrawString("/ 100", w.F(12), new XSolidBrush(Muted), new XRect(Margin + 18, w.Y + 50, 110, 16), XStringFormats.TopLeft);
        const double captionLeft = Margin + 140;
        w.G.DrawString(l.Format("Cert_StatusLine", drive.StatusText), w.F(15, XFontStyleEx.Bold), new XSolidBrush(statusColor),
            new XRect(captionLeft, w.Y + 12, ContentWidth - 160, 20), XStringFormats.TopLeft);
        // A certified seal always wins. Otherwise an Unknown status selects the no-data wording,
        // and every other status selects not certified.
        var verdict = l[certified ? "Cert_VerdictCertified" : drive.Health.Status == HealthStatus.Unknown ? "Cert_VerdictUnknown" : "Cert_VerdictNotCertified"];
        w.Wrapped(verdict, w.F(9.5), Ink, captionLeft, w.Y + 34, ContentWidth - 160);
        w.Y = cardTop + cardHeight + 14;

        // Score table — the four health bands plus the no-data state, with what each means
        w.Section(l["Cert_Legend"]);
        // The ranges here are printed labels only. The drive's status always comes from
        // drive.Health and is never looked up in this table.
        foreach (var (key, range, meaning) in new (string Key, string Range, string Text)[]
        {
            ("Good", "80 – 100", l["Status_Good"] + " – " + l["Cert_LegendGood"]),
            ("Watch", "60 – 79", l["Status_Watch"] + " – " + l["Cert_LegendWatch"]),
            ("Caution", "35 – 59", l["Status_Caution"] + " – " + l["Cert_LegendCaution"]),
            ("Critical", "0 – 34", l["Status_Critical"] + " – " + l["Cert_LegendCritical"]),
            ("Unknown", "–", l["Status_Unknown"] + " – " + l["Cert_LegendUnknown"])
        })
        {
            // The dot and range are drawn at the row's top. Wrapped then advances Y past the
            // meaning text, and 3 points of spacing follow.
            w.G.DrawEllipse(new XSolidBrush(StatusColor(key)), Margin + 2, w.Y + 3, 8, 8);
            w.G.DrawString(range, w.F(9, XFontStyleEx.Bold), new XSolidBrush(Ink), new XRect(Margin + 16, w.Y, 60, 14), XStringFormats.TopLeft);
            w.Wrapped(meaning, w.F(9), Ink, Margin + 76, w.Y, ContentWidth - 76);
            w.Y += 3;
        }
        w.Wrapped(l["Cert_LegendNote"], w.F(8.5), Muted, Margin, w.Y + 2, ContentWidth);
        w.Y += 8;

        // Drive data
        w.Section(l["Cert_DriveData"]);
        // Shows both info columns of the view model as one continuous table, left items first.
        w.KeyValueTable([.. drive.InfoLeft, .. drive.InfoRight]);

        // The score breakdown — what was counted, and by how much
        w.Section(l["Cert_Factors"]);
        // With no factors, one reassurance line in the Good color takes the place of the list.
        if (drive.Factors.Count == 0)
            w.Wrapped(l["Health_NoFactors"], w.F(9.5), StatusColor("Good"), Margin, w.Y, ContentWidth);
        foreach (var f in drive.Factors)
        {
            // Reserves 18 points so that each factor's dot, penalty and first text line land on
            // the same page.
            w.EnsureSpace(18);
            w.G.DrawEllipse(new XSolidBrush(StatusColor(f.StatusKey)), Margin + 2, w.Y + 3, 7, 7);
            w.G.DrawString(f.PenaltyText, w.F(9, XFontStyleEx.Bold), new XSolidBrush(Ink), new XRect(Margin + 14, w.Y, 34, 14), XStringFormats.TopLeft);
            w.Wrapped(f.Text, w.F(9.5), Ink, Margin + 48, w.Y, ContentWidth - 48);
            w.Y += 2;
        }

        // Deep Life Profile — worst-case lifespan survey plus a conservative lifetime projection
        w.Section(l["Life_Title"]);
        w.Wrapped(drive.LifetimeHeadline, w.F(11, XFontStyleEx.Bold), Ink, Margin, w.Y, ContentWidth);
        w.Y += 2;
        // The table is skipped when empty, but the headline and the optional basis line are still
        // printed.
        if (drive.LifetimeItems.Count > 0)
            w.KeyValueTable(drive.LifetimeItems);
        if (drive.LifetimeBasis is { } basisText)
            w.Wrapped(basisText, w.F(8.5), Muted, Margin, w.Y, ContentWidth);

        // Findings
        w.Section(l["Config_Title"]);
        if (drive.Findings.Count == 0)
            w.Wrapped(l["Config_AllGood"], w.F(9.5), StatusColor("Good"), Margin, w.Y, ContentWidth);
        foreach (var f in drive.Findings)
        {
            w.EnsureSpace(16);
            w.G.DrawEllipse(new XSolidBrush(StatusColor(f.StatusKey)), Margin + 2, w.Y + 3, 7, 7);
            w.Wrapped(f.Text, w.F(9.5), Ink, Margin + 16, w.Y, ContentWidth - 16);
            w.Y += 2;
        }

        // Performance
        w.Section(l["Cert_Benchmark"]);
        // With no stored benchmark, or when loading failed, a single muted note replaces the
        // results table.
        if (bench is null)
            w.Wrapped(l["Cert_NoBenchmark"], w.F(9.5), Muted, Margin, w.Y, ContentWidth);
        else
        {
            w.Wrapped(l.Format("Cert_BenchmarkLine", bench.Timestamp.LocalDateTime.ToString("g", l.Culture), bench.Volume), w.F(9), Muted, Margin, w.Y, ContentWidth);
            double[] benchCols = [130, 120, 120];
            w.TableRow([l["Bench_Results"], l["Bench_Read"], l["Bench_Write"]], benchCols, header: true);
            foreach (var spec in BenchmarkSpec.All)
            {
                // Captures the current spec. Shows the median throughput with culture-aware
                // grouping, or "–" when the result is missing or has no runs.
                string Mb(IoDirection by)
                {
                    var r = bench.Find(spec.Kind, by);
                    return r is { Runs.Count: > 0 } ? string.Format(l.Culture, "{0:N0} MB/s", r.Median.MegabytesPerSecond) : "–";
                }
                w.TableRow([spec.Label, Mb(IoDirection.Read), Mb(IoDirection.Write)], benchCols);
            }
        }

        // SMART table
        w.Section(l["Smart_Title"]);
        w.Wrapped(drive.SourceText, w.F(8.5), Muted, Margin, w.Y, ContentWidth);
        if (drive.Rows.Count == 0)
            w.Wrapped(l["Smart_NoData"], w.F(9.5), Muted, Margin, w.Y, ContentWidth);
        else
        {
            var hasNormalized = drive.HasNormalizedValues;
            // Both layouts add up to 503 points, which is the full content width of 503.28. The
            // layout without normalized columns gives the extra room to the name and the decoded
            // raw value.
            double[] cols = hasNormalized ? [30, 170, 42, 42, 46, 110, 63] : [30, 230, 180, 63];
            var header = hasNormalized
                ? new[] { l["Smart_Id"], l["Smart_Name"], l["Cert_ColCurrent"], l["Cert_ColWorst"], l["Cert_ColThreshold"], l["Smart_Raw"], l["Smart_Status"] }
                : new[] { l["Smart_Id"], l["Smart_Name"], l["Smart_Raw"], l["Smart_Status"] };
            w.TableRow(header, cols, header: true);
            foreach (var row in drive.Rows)
            {
                // Asking for 16 points is one more than TableRow's own 15-point check. If this
                // call fits, TableRow cannot break the page itself, so every page break in the
                // table happens here, where the header row is repeated.
                if (w.EnsureSpace(16))
                    w.TableRow(header, cols, header: true);
                var cells = hasNormalized
                    ? new[] { row.Id, row.Name, row.Current, row.Worst, row.Threshold, row.DecodedText ?? "", row.StatusText }
                    : new[] { row.Id, row.Name, row.DecodedText ?? "", row.StatusText };
                w.TableRow(cells, cols, statusKey: row.StatusKey);
            }
        }

        // Verification and declaration
        w.EnsureSpace(verifyUrl == null ? 150 : 260);
        w.Y += 16;

        var sealTop = w.Y;
        using (var logoStream = new MemoryStream(sealPng))
        using (var logoImage = XImage.FromStream(logoStream))
            w.G.DrawImage(logoImage, Margin, w.Y, 96, 96);

        const double signatureLeft = Margin + 112;
        // With a QR code the signature column is narrowed so it ends 16 points before the code:
        // 595.28 − 46 − 150 − 16 − 158 = 225.28 points.
        var signatureWidth = verifyUrl == null ? 300 : PageWidth - Margin - 150 - 16 - signatureLeft;
        w.G.DrawString("Jordan Vale", w.F(18, XFontStyleEx.BoldItalic), new XSolidBrush(Band), new XRect(signatureLeft, w.Y + 14, signatureWidth, 24), XStringFormats.TopLeft);
        w.G.DrawLine(new XPen(Gold, 1), signatureLeft, w.Y + 42, signatureLeft + Math.Min(240, signatureWidth), w.Y + 42);
        w.G.DrawString(l[certified ? "Cert_SignatureCertified" : "Cert_SignatureInspected"], w.F(9), new XSolidBrush(Muted), new XRect(signatureLeft, w.Y + 46, signatureWidth, 14), XStringFormats.TopLeft);
        w.G.DrawString(number, w.F(9, XFontStyleEx.Bold), new XSolidBrush(Ink), new XRect(signatureLeft, w.Y + 60, signatureWidth, 14), XStringFormats.TopLeft);

        if (verifyUrl != null)
        {
            var qrX = PageWidth - Margin - 150;
            // The QR code is placed at x 399.28, flush with the right margin, and it is 150 points
            // square.
            var qrY = sealTop - 8;   // slightly above the seal, bottom edge above the disclaimer
            DrawQrCode(w.G, verifyUrl, qrX, qrY, 150);
            // The code itself is clickable as well as scannable.
            w.Link(new XRect(qrX, qrY, 150, 150), verifyUrl);
            w.G.DrawString(l["Cert_VerifyScan"], w.F(8, XFontStyleEx.Bold), new XSolidBrush(Band),
                new XRect(qrX - 10, qrY + 150, 170, 12), XStringFormats.TopCenter);
            w.G.DrawString("diskguard.example/verify", w.F(7.5), new XSolidBrush(Muted),
                new XRect(qrX - 10, qrY + 150 + 12, 170, 12), XStringFormats.TopCenter);
            // Moves the cursor below the code and its two 12-point caption lines, plus 10 points
            // of spacing.
            w.Y = qrY + 150 + 34;
            w.Wrapped(l["Cert_VerifyTitle"], w.F(10, XFontStyleEx.Bold), Band, Margin, w.Y, ContentWidth);
            w.Wrapped(l["Cert_VerifyText"], w.F(8.5), Ink, Margin, w.Y + 2, ContentWidth);
            w.Y += 10;
        }
        else
            w.Y += 108;

        w.Wrapped(l["Cert_Disclaimer"], w.F(8), Muted, Margin, w.Y, ContentWidth);

        // Footers need the final page count, so Finish has to come after all content and before
        // the save.
        w.Finish();
        doc.Save(path);
    }

    /// <summary>
    /// Collects the values that are passed to CertificateSigning.Sign. A capacity of zero or less
    /// becomes null instead of being signed as a number.
    /// </summary>
    private static CertificateFacts Facts(DriveViewModel drive, string number, DateTimeOffset issued)
    {
        var a = drive.Analysis.Metrics;
        return new CertificateFacts
        {
            Number = number,
            Issued = issued,
            Model = drive.Model,
            Firmware = drive.Drive.DisplayFirmware,
            CapacityBytes = drive.Drive.CapacityBytes > 0 ? drive.Drive.CapacityBytes : null,
            Interface = drive.BusText,
            PowerOnHours = a.PowerOnHours,
            PowerCycles = a.PowerCycles,
            BytesWritten = a.HostBytesWritten,
            BytesRead = a.HostBytesRead,
            LifeRemainingPercent = a.LifeRemainingPercent,
            Score = drive.Health.Score,
            Status = drive.StatusKey,
            Certified = SealRenderer.VariantFor(drive.Health.Status) == SealVariant.Certified,
            SerialHash = CertificateToken.SerialHash(drive.Drive.DisplaySerial, number),
            AppVersion = AppInfo.Version
        };
    }

    /// <summary>Renders <paramref name="text"/> as a QR code — one filled square per dark module on a white background.</summary>
    private static void DrawQrCode(XGraphics g, string text, double x, double y, double size)
    {
        using var generator = new QRCodeGenerator();
        // ECC level M is used. The module count, and with it the size of each cell, depends on the
        // length of the URL.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var modules = data.ModuleMatrix;
        // Cells scale to fit the requested size. For example, 150 points over 33 modules gives
        // about 4.55 points per module.
        var cell = size / modules.Count;
        g.DrawRectangle(XBrushes.White, x, y, size, size);
        for (var row = 0; row < modules.Count; row++)
        {
            var runStart = -1;
            // Goes one column past the end, so that a dark run reaching the right edge still gets
            // closed and drawn.
            for (var col = 0; col <= modules.Count; col++)
            {
                var dark = col < modules.Count && modules[row][col];
                if (dark && runStart < 0)
                    runStart = col;
                else if (!dark && runStart >= 0)
                {
                    // Each horizontal run of dark modules becomes one rectangle. The 0.05-point
                    // overlap hides hairline seams between neighbouring rectangles in some
                    // viewers.
                    g.DrawRectangle(XBrushes.Black, x + runStart * cell, y + row * cell, (col - runStart) * cell + 0.05, cell + 0.05);
                    runStart = -1;
                }
            }
        }
    }

    /// <summary>Maps a report status key (Good / Info / Watch / Caution / Critical, anything else muted) to a PDF color.</summary>
    private static XColor StatusColor(string key) => key switch
    {
        "Good" => XColor.FromArgb(255, 31, 138, 82),
        "Info" => XColor.FromArgb(255, 37, 99, 175),
        "Watch" => XColor.FromArgb(255, 160, 120, 0),
        "Caution" => XColor.FromArgb(255, 196, 92, 20),
        "Critical" => XColor.FromArgb(255, 196, 40, 40),
        _ => XColor.FromArgb(255, 110, 116, 124)
    };

    /// <summary>
    /// Hashes the drive key, the Unix seconds and the score, and takes the first 4 hash bytes as 8
    /// uppercase hex digits split into 4 and 4. The result has the form DG-yyyyMMdd-XXXX-XXXX,
    /// where the date is the local issue date. A null score leaves its hash field empty.
    /// </summary>
    public static string CertificateNumber(string driveKey, DateTimeOffset issued, int? score)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{driveKey}|{issued.ToUnixTimeSeconds()}|{score}"));
        var hex = Convert.ToHexString(hash, 0, 4);
        return $"DG-{issued.LocalDateTime:yyyyMMdd}-{hex[..4]}-{hex[4..]}";
    }

    /// <summary>
    /// Installs the Windows font resolver for PDFsharp once, unless a resolver is already set.
    /// </summary>
    private static void ConfigureFonts()
    {
        using (FontLock.EnterScope())
        {
            if (_fontsConfigured)
                return;
            // An existing resolver is kept, so the Windows resolver is only a fallback. The flag
            // is set either way, so the check runs only once.
            if (GlobalFontSettings.FontResolver is null)
                GlobalFontSettings.FontResolver = new WindowsFontResolver();
            _fontsConfigured = true;
        }
    }
}
