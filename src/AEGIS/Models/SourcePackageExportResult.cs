/*
 * Summarizes one source package export: where the package was written, the domain and controller
 * it came from, and counts of discovered, excluded and selected GPOs, backups, validations,
 * reports, links and error rows.
 */
using System.Text.Json;

namespace AEGIS.Models;

public sealed class SourcePackageExportResult
{
    public string PackageName { get; set; }
    public string PackagePath { get; set; }
    public string Domain { get; set; }
    public string DomainController { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public string Status { get; set; }
    public int GPOsDiscovered { get; set; }
    public int GPOsExcluded { get; set; }
    public int GPOsSelected { get; set; }
    public int SuccessfulBackups { get; set; }
    public int FailedBackups { get; set; }
    public int ValidatedBackups { get; set; }
    public int ReportFailures { get; set; }
    public int LinkRows { get; set; }
    public int BackupErrorRows { get; set; }
    public int LinkErrorRows { get; set; }
    /// <summary>
    /// Kept as an unparsed JsonElement, so this class fixes no shape for the excluded entries. An
    /// unassigned value has ValueKind Undefined.
    /// </summary>
    public JsonElement ExcludedGPOs { get; set; }
}
