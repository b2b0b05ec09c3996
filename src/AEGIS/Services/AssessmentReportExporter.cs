/*
 * Reads an assessment report's JSON and flattens its header, status counts and findings into text
 * lines marked bold or regular. It then draws those lines onto as many PDF pages as they need.
 * Wrap breaks each line to the page's printable width, using a measuring context that exists
 * before any page does. The PDF is saved beside the report under the same name with a .pdf
 * extension.
 */
using System.Text.Json;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace AEGIS.Services;

/// <summary>
/// Writes the findings of an assessment's JSON report to a PDF beside it.
/// </summary>
public sealed class AssessmentReportExporter
{
    private const double Margin = 40;
    private static readonly string FontFamily = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";

    public string ExportPdf(string reportPath)
    {
        using JsonDocument report = JsonDocument.Parse(File.ReadAllText(reportPath));
        JsonElement root = report.RootElement;
        // Throws if Findings is missing. The array is materialised because it is walked once for
        // the counts and again for the lines.
        JsonElement[] findings = root.GetProperty("Findings").EnumerateArray().ToArray();

        var lines = new List<(string Text, bool Bold)>
        {
            ("AEGIS deployment assessment", true),
            ("Domain: " + GetText(root, "Domain"), false),
            ("Generated: " + GetText(root, "GeneratedAt"), false),
            (string.Join("   ", new[] { "PASS", "FAIL", "INFO", "ERROR" }.Select(status => $"{status}: {findings.Count(f => GetText(f, "Status") == status)}")), false),
            (string.Empty, false)
        };

        foreach (JsonElement finding in findings)
        {
            lines.Add(($"[{GetText(finding, "Status")}] {GetText(finding, "Category")}: {GetText(finding, "Item")}", true));
            lines.Add((GetText(finding, "Message"), false));
            lines.Add(("Expected: " + GetText(finding, "Expected"), false));
            lines.Add(("Actual: " + GetText(finding, "Actual"), false));
            lines.Add((string.Empty, false));
        }

        string pdfPath = Path.ChangeExtension(reportPath, ".pdf");
        using PdfDocument document = new PdfDocument();
        var regular = new XFont(FontFamily, 9, XFontStyle.Regular);
        var bold = new XFont(FontFamily, 9, XFontStyle.Bold);
        double width = new PdfPage().Width - 2 * Margin;
        using XGraphics measure = XGraphics.CreateMeasureContext(new XSize(width, 100), XGraphicsUnit.Point, XPageDirection.Downwards);
        XGraphics? graphics = null;
        double y = 0;

        foreach ((string text, bool isBold) in lines)
        {
            XFont font = isBold ? bold : regular;
            foreach (string line in Wrap(text, font, measure, width))
            {
                // Opens a page before the first line and whenever y has passed the bottom margin,
                // restarting y at the top margin.
                if (graphics is null || y > graphics.PageSize.Height - Margin)
                {
                    graphics?.Dispose();
                    graphics = XGraphics.FromPdfPage(document.AddPage());
                    y = Margin;
                }

                graphics.DrawString(line, font, XBrushes.Black, Margin, y);
                y += font.Height * 1.3;
            }
        }

        graphics?.Dispose();
        document.Save(pdfPath);
        return pdfPath;
    }

    /// <summary>
    /// Breaks a text into lines at spaces (or anywhere, for a longer word) so each fits the page.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, XFont font, XGraphics measure, double width)
    {
        string line = string.Empty;
        foreach (char character in text)
        {
            // Measures only once the line has text, so even a single character wider than the page
            // is still placed.
            if (line.Length > 0 && measure.MeasureString(line + character, font).Width > width)
            {
                int breakAt = line.LastIndexOf(' ');
                // Breaks at the last space after the first character and carries the rest on: if
                // "ab cd" overflows on 'e', it yields "ab" and continues with "cde". With no such
                // space the line is cut mid-word.
                string rest = breakAt > 0 ? line[(breakAt + 1)..] : string.Empty;
                yield return breakAt > 0 ? line[..breakAt] : line;
                line = rest;
            }

            line += character;
        }

        // Always yields at least one line, which is empty for empty text, so blank entries leave a
        // gap of one line height.
        yield return line;
    }

    private static string GetText(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out JsonElement value) ? value.ToString() : string.Empty;
    }
}
