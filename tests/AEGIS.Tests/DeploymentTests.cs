/*
 * Runs deployments chosen in the selection tree against the test domain. Their effect is checked
 * either by re-exporting and re-assessing, or by reading workflow.Domain, the domain state as
 * JSON. The cases are: deploying everything offered, an empty selection, a membership whose member
 * group was not ticked, and the emergency soft undo of AEGIS GPO links.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace AEGIS.Tests;

public sealed class DeploymentTests
{
    private const string MembershipLeaf = "AEGIS-T0-Admins -> AEGIS-T0-Operators";
    private const string LinkLeaf = "GPO 'AEGIS Tier0 Baseline' at 'OU=Tier0'";

    [Fact]
    public async Task DeployingEveryAllowedItemMakesItPassTheNextAssessment()
    {
        using var workflow = new Workflow();
        var viewModel = await workflow.AssessedAsync();
        foreach (var category in viewModel.DeploymentSelectionCategories)
        {
            // Ticking a category ticks all of its leaves, so every offered item is deployed.
            category.IsChecked = true;
        }

        await viewModel.RunSelectedDeploymentCommand.ExecuteAsync(null);

        Assert.Equal("COMPLETE", viewModel.DeploymentStatus);
        // Both run files are reported in the details; the patterns use forward slashes.
        Assert.Matches(@"Manifest: .*/AEGIS/Deployments/.*/Deployment-Manifest\.json", viewModel.DeploymentDetails);
        Assert.Matches(@"Summary: .*/AEGIS/Deployments/.*/Deployment-Summary\.json", viewModel.DeploymentDetails);

        await viewModel.ExportSourcePackageCommand.ExecuteAsync(null);
        await viewModel.RunDeploymentAssessmentCommand.ExecuteAsync(null);

        // The six deployed items now pass and the other six failures remain; each non-INFO finding
        // passes exactly when its item, expected value or message mentions Tier0.
        Assert.Equal(new[] { "PASS: 6", "FAIL: 6", "INFO: 3", "ERROR: 0" }, viewModel.AssessmentCountItems);
        Assert.All(
            viewModel.AssessmentFindings.Where(f => f.Status != "INFO"),
            f => Assert.Equal(f.Status == "PASS", (f.Item + f.Expected + f.Message).Contains("Tier0")));
    }

    [Fact]
    public async Task NothingTickedReportsReadyAndRunsNothing()
    {
        using var workflow = new Workflow();
        var viewModel = await workflow.AssessedAsync();

        await viewModel.RunSelectedDeploymentCommand.ExecuteAsync(null);

        Assert.Equal("READY", viewModel.DeploymentStatus);
        // No Deployments folder anywhere under Root shows that not even a run folder was created.
        Assert.Empty(Directory.GetDirectories(workflow.Root, "Deployments", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task AMembershipWithoutItsMemberGroupFailsAfterCreatingItsDependencies()
    {
        using var workflow = new Workflow();
        var viewModel = await workflow.AssessedAsync();
        // Ticking only the membership also locks in the admins group and the Tier0 OU, but not the
        // operators group.
        viewModel.DeploymentSelectionCategories.SelectMany(c => c.Children).Single(leaf => leaf.DisplayName == MembershipLeaf).IsChecked = true;

        await viewModel.RunSelectedDeploymentCommand.ExecuteAsync(null);

        Assert.True(viewModel.DeploymentStatus == "COMPLETED WITH ERRORS", viewModel.DeploymentDetails);
        // The dependencies are created first, then the membership fails on the absent operators
        // group.
        Assert.Contains("FAILED AD-GroupMembership " + MembershipLeaf + ": Cannot find an object with identity: 'AEGIS-T0-Operators'", viewModel.DeploymentDetails);
        JsonNode domain = workflow.Domain;
        Assert.Contains("OU=Tier0,DC=corp,DC=example,DC=test", Names(domain["OrganizationalUnits"], "DistinguishedName"));
        Assert.Contains("AEGIS-T0-Admins", Names(domain["Groups"], "Name"));
        Assert.DoesNotContain("AEGIS-T0-Operators", Names(domain["Groups"], "Name"));
    }

    [Fact]
    public async Task EmergencySoftUndoUnlinksAegisGposAndKeepsEverythingElse()
    {
        using var workflow = new Workflow();
        var viewModel = await workflow.AssessedAsync();
        viewModel.DeploymentSelectionCategories.SelectMany(c => c.Children).Single(leaf => leaf.DisplayName == LinkLeaf).IsChecked = true;
        await viewModel.RunSelectedDeploymentCommand.ExecuteAsync(null);
        Assert.Equal("COMPLETE", viewModel.DeploymentStatus);

        await viewModel.ChooseRecoverModeCommand.ExecuteAsync(null);
        await viewModel.RunEmergencySoftUndoCommand.ExecuteAsync(null);

        Assert.Equal("COMPLETE", viewModel.DeploymentStatus);
        Assert.Contains("REMOVED link of 'AEGIS Tier0 Baseline' at 'OU=Tier0,DC=corp,DC=example,DC=test'", viewModel.DeploymentDetails);
        // Takes everything after "Summary: " as the path, so the summary path must come last in
        // the details.
        string summaryPath = viewModel.DeploymentDetails.Split("Summary: ")[1].Trim();
        Assert.Contains("OU=Tier0,DC=corp,DC=example,DC=test", File.ReadAllText(summaryPath));

        await viewModel.ExportSourcePackageCommand.ExecuteAsync(null);
        // The undo only unlinks: the GPO stays in the inventory, the three original links remain
        // and the Tier0 OU survives.
        Assert.Contains("AEGIS Tier0 Baseline", File.ReadAllText(Path.Combine(viewModel.PackagePath, "GPO-Inventory.csv")));
        string links = File.ReadAllText(Path.Combine(viewModel.PackagePath, "GPO-Links.csv"));
        Assert.DoesNotContain("AEGIS", links);
        Assert.Equal(3, links.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length - 1);
        Assert.Contains("OU=Tier0,DC=corp,DC=example,DC=test", Names(workflow.Domain["OrganizationalUnits"], "DistinguishedName"));

        // A second undo finds no AEGIS link to remove and still completes.
        await viewModel.RunEmergencySoftUndoCommand.ExecuteAsync(null);

        Assert.Equal("COMPLETE", viewModel.DeploymentStatus);
        Assert.Contains("Nothing to unlink", viewModel.DeploymentDetails);
    }

    private static IEnumerable<string?> Names(JsonNode? array, string property)
    {
        // Reads one property of every element as a string; a missing array throws.
        return array!.AsArray().Select(node => (string?)node![property]);
    }
}
