namespace AEGIS.Models;

/// <summary>
/// Outcome of a work script: Status comes from the summary it writes, or is ERROR when it failed.
/// </summary>
public class WorkflowRunResult
{
    public string Status { get; set; } = "ERROR";
    public int ExitCode { get; set; }
    public string ConsoleOutput { get; set; } = string.Empty;
    public string SummaryPath { get; set; } = string.Empty;
}

public sealed class DeploymentAssessmentResult : WorkflowRunResult
{
    public int PassCount { get; set; }
    public int FailCount { get; set; }
    public int InfoCount { get; set; }
    public int ErrorCount { get; set; }
    public string FindingsPath { get; set; } = string.Empty;
    public string ReportPath { get; set; } = string.Empty;
}

public sealed class DeploymentSelectionResult : WorkflowRunResult
{
    public string ManifestPath { get; set; } = string.Empty;
}
