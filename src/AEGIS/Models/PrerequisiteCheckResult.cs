/*
 * Carries one prerequisite check's outcome together with one entry per module; both lists start
 * empty rather than null.
 */
namespace AEGIS.Models;

/// <summary>
/// Prerequisite check result, as Test-Prerequisites.ps1 prints it.
/// </summary>
public sealed class PrerequisiteCheckResult
{
    public string? Status { get; set; }
    public string? ComputerName { get; set; }
    public string? CurrentUser { get; set; }
    public string? PowerShellVersion { get; set; }
    public string? ExpectedPowerShell { get; set; }
    public string? RequestedDomain { get; set; }
    public string? Domain { get; set; }
    public string? DomainController { get; set; }
    public List<PrerequisiteModuleResult> Modules { get; set; } = new();
    public List<string> Issues { get; set; } = new();
}

/// <summary>
/// One module's state, where Available and Imported are separate flags, so a module can be present
/// without being imported.
/// </summary>
public sealed class PrerequisiteModuleResult
{
    public string? Name { get; set; }
    public bool Available { get; set; }
    public bool Imported { get; set; }
}
