using AEGIS.Models;

namespace AEGIS.Services;

/// <summary>
/// Runs the read-only assessment of a source package and the domain; its output goes into a new
/// folder inside the package folder.
/// </summary>
public sealed class DeploymentAssessmentRunner
{
    public Task<DeploymentAssessmentResult> RunAsync(string packagePath, string domain)
    {
        string outputDirectory = Path.Combine(packagePath, "Assessment-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        return PowerShellRunner.RunWorkScriptAsync<DeploymentAssessmentResult>(
            "Invoke-DeploymentAssessment.ps1",
            Path.Combine(outputDirectory, "Assessment-Summary.json"),
            ("PackagePath", packagePath),
            ("DomainName", domain),
            ("OutputDirectory", outputDirectory));
    }
}
