/*
 * Carries one domain connection test's outcome: a status, what the requested domain resolved to,
 * which controller answered and from where, and a list of issues that starts empty rather than
 * null.
 */
namespace AEGIS.Models;

/// <summary>
/// Domain connection test result, as Test-DomainConnection.ps1 prints it.
/// </summary>
public sealed class DomainConnectionResult
{
    public string? Status { get; set; }
    public string? RequestedDomain { get; set; }
    public string? DomainDnsRoot { get; set; }
    public string? DomainNetBIOSName { get; set; }
    public string? ForestName { get; set; }
    public string? DomainController { get; set; }
    public string? ControllerSite { get; set; }
    public string? ControllerIPv4Address { get; set; }
    public string? CurrentUser { get; set; }
    public List<string> Issues { get; set; } = new();
}
