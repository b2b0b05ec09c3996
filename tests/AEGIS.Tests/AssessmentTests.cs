/*
 * Drives the view model through Workflow to a finished assessment and checks four things: the
 * results, dependency locking in the selection tree, the package check that gates assessment, and
 * the PDF export. PdfText turns the exported PDF back into searchable lines so that each finding
 * item can be looked for.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using AEGIS.Models;
using Xunit;

namespace AEGIS.Tests;

public sealed class AssessmentTests
{
    [Fact]
    public async Task AssessmentOfTheSeedFailsEveryReferenceItemAndBuildsTheFreeEvaluationTree()
    {
        using var workflow = new Workflow();

        var viewModel = await workflow.AssessedAsync();

        Assert.Equal("COMPLETE", viewModel.AssessmentStatus);
        // The seeded domain yields twelve failures and three GPO infos, and six of those failures
        // become the six leaves checked below.
        Assert.Equal(new[] { "PASS: 0", "FAIL: 12", "INFO: 3", "ERROR: 0" }, viewModel.AssessmentCountItems);
        Assert.Equal(15, viewModel.AssessmentFindings.Count);
        Assert.Equal(3, viewModel.AssessmentFindings.Count(f => f.Status == "INFO" && f.Category == "GPO"));
        Assert.True(viewModel.CanOpenSelectAndDeploy);

        Assert.Equal(
            new[] { "Organizational Units", "Security Groups", "Group Memberships", "Group Policy Objects", "GPO Links" },
            viewModel.DeploymentSelectionCategories.Select(c => c.DisplayName));
        Assert.Equal(
            new[] { "Tier0", "AEGIS-T0-Admins", "AEGIS-T0-Operators", "AEGIS-T0-Admins -> AEGIS-T0-Operators", "AEGIS Tier0 Baseline", "GPO 'AEGIS Tier0 Baseline' at 'OU=Tier0'" },
            viewModel.DeploymentSelectionCategories.SelectMany(c => c.Children).Select(leaf => leaf.DisplayName));
    }

    [Fact]
    public async Task TickingALeafTicksAndLocksWhatItDependsOn()
    {
        using var workflow = new Workflow();
        var viewModel = await workflow.AssessedAsync();
        var leaves = viewModel.DeploymentSelectionCategories.SelectMany(c => c.Children).ToDictionary(leaf => leaf.DisplayName);

        leaves["AEGIS-T0-Admins -> AEGIS-T0-Operators"].IsChecked = true;

        // The membership depends on the admins group and the Tier0 OU, which are ticked and
        // locked, but not on the operators group. That leaves Security Groups, index 1,
        // half-ticked, so it reads null.
        AssertLocked(leaves["AEGIS-T0-Admins"], leaves["Tier0"]);
        Assert.False(leaves["AEGIS-T0-Operators"].IsChecked);
        Assert.Null(viewModel.DeploymentSelectionCategories[1].IsChecked);

        leaves["GPO 'AEGIS Tier0 Baseline' at 'OU=Tier0'"].IsChecked = true;

        AssertLocked(leaves["AEGIS Tier0 Baseline"], leaves["Tier0"]);
        // Admins stays locked because the membership still needs it. The membership stays
        // selectable because nothing depends on it.
        AssertLocked(leaves["AEGIS-T0-Admins"]);
        Assert.True(leaves["AEGIS-T0-Admins -> AEGIS-T0-Operators"].IsSelectable);
    }

    [Fact]
    public async Task AssessmentNeedsAPackageFolderWithBothCsvFiles()
    {
        using var workflow = new Workflow();
        var viewModel = await workflow.ExportedAsync();

        File.Delete(Path.Combine(viewModel.PackagePath, "GPO-Links.csv"));
        // Invoked directly even though the command is disabled; the status must stay NOT RUN.
        await viewModel.RunDeploymentAssessmentCommand.ExecuteAsync(null);

        Assert.False(viewModel.RunDeploymentAssessmentCommand.CanExecute(null));
        Assert.Equal("NOT RUN", viewModel.AssessmentStatus);
        Assert.False(viewModel.CanOpenSelectAndDeploy);
    }

    [Fact]
    public async Task PdfExportWritesEveryFindingBesideTheReport()
    {
        using var workflow = new Workflow();
        var viewModel = await workflow.AssessedAsync();

        viewModel.ExportAssessmentPdfCommand.Execute(null);

        string pdfPath = Path.ChangeExtension(viewModel.AssessmentReportPath, ".pdf");
        Assert.EndsWith("PDF exported: " + pdfPath, viewModel.AssessmentDetails);
        Assert.StartsWith("%PDF", File.ReadAllText(pdfPath));
        string text = PdfText(pdfPath);
        Assert.Contains("FAIL: 12", text);
        Assert.All(viewModel.AssessmentFindings, finding => Assert.Contains(finding.Item, text));

        // Once the report file is gone, the export is no longer offered.
        File.Delete(viewModel.AssessmentReportPath);
        Assert.False(viewModel.CanExportAssessmentPdf);
    }

    /// <summary>
    /// The text of a PDF whose fonts map glyphs to characters through ToUnicode ranges, as
    /// PdfSharpCore writes them.
    /// </summary>
    private static string PdfText(string path)
    {
        // Latin-1 maps every byte to one char and back, so stream bodies pass through the regex
        // unaltered.
        var latin1 = System.Text.Encoding.Latin1;
        var streams = Regex.Matches(latin1.GetString(File.ReadAllBytes(path)), @"stream\r?\n(.*?)\r?\nendstream", RegexOptions.Singleline)
            .Select(match =>
            {
                using var inflate = new ZLibStream(new MemoryStream(latin1.GetBytes(match.Groups[1].Value)), CompressionMode.Decompress);
                return new StreamReader(inflate, latin1).ReadToEnd();
            })
            .ToList();
        var glyphs = new Dictionary<int, char>();
        // bfrange entries <first><last><start> map a run of glyph ids onto consecutive characters;
        // for example, <0003><0005><0041> maps 3, 4 and 5 to U+0041, U+0042 and U+0043.
        foreach (Match range in streams.SelectMany(s => Regex.Matches(s, "<([0-9A-F]{4})><([0-9A-F]{4})><([0-9A-F]{4})>")))
        {
            int first = Convert.ToInt32(range.Groups[1].Value, 16);
            for (int glyph = first; glyph <= Convert.ToInt32(range.Groups[2].Value, 16); glyph++)
            {
                glyphs[glyph] = (char)(Convert.ToInt32(range.Groups[3].Value, 16) + glyph - first);
            }
        }

        // Each hex string drawn with Tj becomes one line. Newlines are dropped, and every four hex
        // digits form a glyph id looked up in the map, which throws for an unmapped id.
        return string.Join('\n', streams.SelectMany(s => Regex.Matches(s, @"<([0-9A-F\s]+)> Tj")).Select(shown =>
            string.Concat(Regex.Matches(shown.Groups[1].Value.Replace("\n", string.Empty), "[0-9A-F]{4}").Select(g => glyphs[Convert.ToInt32(g.Value, 16)]))));
    }

    private static void AssertLocked(params DeploymentSelectionNode[] nodes)
    {
        foreach (var node in nodes)
        {
            Assert.True(node.IsChecked);
            Assert.False(node.IsSelectable);
        }
    }
}
