/*
 * Turns the checked selection leaves into a JSON manifest inside a fresh timestamped run folder.
 * It then hands the domain, manifest and folder to the deployment script and returns the script's
 * summary with the manifest path attached. CreateRunDirectory is shared and picks the subfolder by
 * kind.
 */
using System.Text.Json;
using AEGIS.Models;

namespace AEGIS.Services;

/// <summary>
/// Writes every checked leaf of the selection tree to a manifest in a new run folder under
/// Documents\AEGIS\Deployments, then runs the deployment script on it.
/// </summary>
public sealed class DeploymentSelectionRunner
{
    public async Task<DeploymentSelectionResult> RunAsync(string domain, DeploymentSelectionNode[] categories)
    {
        string runDirectory = CreateRunDirectory("Deployments");
        string manifestPath = Path.Combine(runDirectory, "Deployment-Manifest.json");
        // Only leaves whose IsChecked is exactly true are written, as {Items:[{Category, Item,
        // Expected}]}. Category nodes and unchecked or indeterminate leaves are skipped.
        var selected = categories
            .SelectMany(category => category.Children)
            .Where(leaf => leaf.IsChecked == true)
            .Select(leaf => new { leaf.Category, leaf.Item, leaf.Expected });
        await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(new { Items = selected }));

        DeploymentSelectionResult result = await PowerShellRunner.RunWorkScriptAsync<DeploymentSelectionResult>(
            "Invoke-SelectiveDeployment.ps1",
            Path.Combine(runDirectory, "Deployment-Summary.json"),
            ("DomainName", domain.Trim()),
            ("ManifestPath", manifestPath),
            ("OutputDirectory", runDirectory));
        result.ManifestPath = manifestPath;
        return result;
    }

    internal static string CreateRunDirectory(string kind)
    {
        // The folder name carries local time to the millisecond, and Documents is created if it is
        // missing.
        return Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
            "AEGIS",
            kind,
            DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"))).FullName;
    }
}
