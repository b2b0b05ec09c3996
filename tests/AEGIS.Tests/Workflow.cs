/*
 * Gives each test its own setup: a temp root holding a copy of the repository's stubs/domain.json
 * and an "out" folder. AEGIS_STUB_DOMAIN_FILE and HOME point into that root. Environment variables
 * are shared by the whole process, so the assembly turns off parallel test runs. The step methods
 * build on each other: connect, then export, then assess. Dispose deletes the root.
 */
using System.Text.Json.Nodes;
using AEGIS.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AEGIS.Tests;

/// <summary>
/// One fresh copy of the stand-in domain and a fresh home folder per test, and the workflow steps
/// as the page runs them.
/// </summary>
public sealed class Workflow : IDisposable
{
    public Workflow()
    {
        Root = Directory.CreateTempSubdirectory("aegis-test-").FullName;
        DomainFile = Path.Combine(Root, "domain.json");
        File.Copy(Path.Combine(RepositoryRoot, "stubs", "domain.json"), DomainFile);
        Environment.SetEnvironmentVariable("AEGIS_STUB_DOMAIN_FILE", DomainFile);
        Environment.SetEnvironmentVariable("HOME", Root);
        Output = Directory.CreateDirectory(Path.Combine(Root, "out")).FullName;
    }

    /// <summary>
    /// Found once per test process, from wherever the test binaries run.
    /// </summary>
    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    public string Root { get; }
    public string DomainFile { get; }
    public string Output { get; }
    /// <summary>
    /// Property initializers run before the constructor body, so this view model is built before
    /// the environment variables above are set.
    /// </summary>
    public MainPageViewModel ViewModel { get; } = new();

    /// <summary>
    /// Read from disk on every access, so it never returns a cached copy.
    /// </summary>
    public JsonNode Domain => JsonNode.Parse(File.ReadAllText(DomainFile))!;

    public async Task<MainPageViewModel> ConnectedAsync()
    {
        await ViewModel.ChooseDeployModeCommand.ExecuteAsync(null);
        await ViewModel.TestConnectionCommand.ExecuteAsync(null);
        await ViewModel.CheckPrerequisitesCommand.ExecuteAsync(null);
        return ViewModel;
    }

    public async Task<MainPageViewModel> ExportedAsync()
    {
        // A test that has already connected can export without running the connection steps again.
        if (!ViewModel.IsPrerequisitesReady)
        {
            await ConnectedAsync();
        }

        // The output folder must be set before the export command runs.
        ViewModel.OutputDirectory = Output;
        await ViewModel.ExportSourcePackageCommand.ExecuteAsync(null);
        return ViewModel;
    }

    public async Task<MainPageViewModel> AssessedAsync()
    {
        await ExportedAsync();
        await ViewModel.RunDeploymentAssessmentCommand.ExecuteAsync(null);
        return ViewModel;
    }

    public void Dispose()
    {
        // The environment variables still point at the deleted root until the next Workflow sets
        // them again.
        Directory.Delete(Root, recursive: true);
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up until a folder holds "stubs". If no parent has one, Parent becomes null and the
        // loop throws.
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
        {
            directory = directory.Parent!;
        }

        return directory.FullName;
    }
}
