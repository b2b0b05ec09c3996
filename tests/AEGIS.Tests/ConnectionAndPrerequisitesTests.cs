/*
 * Covers steps 01 and 02. Deploy mode fills in the domain, a passing connection test enables the
 * prerequisite check, and a READY result opens step 03. An unknown domain stops at step 01.
 */
using Xunit;

namespace AEGIS.Tests;

public sealed class ConnectionAndPrerequisitesTests
{
    [Fact]
    public async Task DeployModeConnectionAndPrerequisitesUnlockStep03()
    {
        using var workflow = new Workflow();
        var viewModel = workflow.ViewModel;

        await viewModel.ChooseDeployModeCommand.ExecuteAsync(null);
        // Choosing Deploy mode sets both the domain name and the local environment summary.
        Assert.Equal("corp.example.test", viewModel.DomainName);
        Assert.Contains("Computer: WS01", viewModel.LocalEnvironmentSummary);

        await viewModel.TestConnectionCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsConnectionReady);
        Assert.Contains("NetBIOS name: CORP", viewModel.ConnectionDetails);
        Assert.Contains("Domain controller: DC01.corp.example.test", viewModel.ConnectionDetails);

        await viewModel.CheckPrerequisitesCommand.ExecuteAsync(null);
        Assert.Equal("READY", viewModel.Status);
        Assert.True(viewModel.CanOpenBackupCurrent);
        Assert.Contains("ActiveDirectory: Available and imported", viewModel.ModuleSummaryItems);
        Assert.Contains("GroupPolicy: Available and imported", viewModel.ModuleSummaryItems);
    }

    [Fact]
    public async Task UnknownDomainLeavesConnectionNotReadyWithAFinding()
    {
        using var workflow = new Workflow();
        var viewModel = workflow.ViewModel;
        viewModel.DomainName = "other.example.test";

        await viewModel.TestConnectionCommand.ExecuteAsync(null);

        Assert.False(viewModel.IsConnectionReady);
        Assert.Equal("ERROR", viewModel.ConnectionStatus);
        Assert.Contains("other.example.test", viewModel.ConnectionFindings);
        // While the connection is not ready, the prerequisite command stays disabled.
        Assert.False(viewModel.CheckPrerequisitesCommand.CanExecute(null));
    }
}
