using AEGIS.Models;

namespace AEGIS.Services;

/// <summary>
/// Runs the emergency soft undo in a new run folder under Documents\AEGIS\Recovery.
/// </summary>
public sealed class EmergencyRecoveryRunner
{
    public Task<WorkflowRunResult> RunAsync(string domain)
    {
        string runDirectory = DeploymentSelectionRunner.CreateRunDirectory("Recovery");
        return PowerShellRunner.RunWorkScriptAsync<WorkflowRunResult>(
            "Invoke-EmergencySoftUndo.ps1",
            Path.Combine(runDirectory, "Recovery-Summary.json"),
            ("DomainName", domain.Trim()),
            ("OutputDirectory", runDirectory));
    }
}
