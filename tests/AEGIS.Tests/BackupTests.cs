/*
 * Checks the backup step. A full export from the seeded domain writes the package and opens the
 * assessment step, while an unusable output folder either disables the export or ends it in ERROR.
 */
using Xunit;

namespace AEGIS.Tests;

public sealed class BackupTests
{
    [Fact]
    public async Task ExportWritesThePackageAndOpensStep04()
    {
        using var workflow = new Workflow();

        var viewModel = await workflow.ExportedAsync();

        Assert.Equal("COMPLETE", viewModel.BackupStatus);
        Assert.True(viewModel.IsBackupExportComplete);
        Assert.Equal(viewModel.PackagePath, viewModel.AssessmentTargetPackagePath);
        Assert.Equal(workflow.Output, Path.GetDirectoryName(viewModel.PackagePath));
        // Three GPOs are found, two excluded, and one backed up and validated. The links CSV
        // checked below has four lines: a header plus the three exported rows.
        Assert.Equal(
            new[]
            {
                "GPOs discovered: 3", "GPOs excluded: 2", "GPOs selected: 1", "Successful backups: 1", "Failed backups: 0",
                "Validated backups: 1", "Report failures: 0", "Link rows exported: 3", "Backup error rows: 0", "Link error rows: 0"
            },
            viewModel.BackupCountItems);
        Assert.Single(Directory.GetDirectories(Path.Combine(viewModel.PackagePath, "Backups")));
        Assert.Equal(4, File.ReadAllLines(Path.Combine(viewModel.PackagePath, "GPO-Links.csv")).Length);
        Assert.Contains("Workstation Security", File.ReadAllText(Directory.GetFiles(Path.Combine(viewModel.PackagePath, "Reports")).Single()));
    }

    [Fact]
    public async Task ExportNeedsAnOutputFolderThatCanHoldThePackage()
    {
        using var workflow = new Workflow();
        var viewModel = await workflow.ConnectedAsync();

        viewModel.OutputDirectory = " ";
        Assert.False(viewModel.CanExportSourcePackage);
        Assert.False(viewModel.ExportSourcePackageCommand.CanExecute(null));

        // A file as the output folder puts the package path beneath a file, so creating it fails
        // with the missing-path message.
        viewModel.OutputDirectory = workflow.DomainFile;
        await viewModel.ExportSourcePackageCommand.ExecuteAsync(null);

        Assert.Equal("ERROR", viewModel.BackupStatus);
        Assert.Contains("Could not find a part of the path", viewModel.BackupDetails);
        Assert.False(viewModel.CanOpenAssessment);
    }
}
