/*
 * Records what a check of the local machine found: its name, user, domain or workgroup membership,
 * and a list of issues that starts empty.
 */
namespace AEGIS.Models;

public sealed class LocalEnvironmentResult
{
    public string Operation { get; set; }
    public string Status { get; set; }
    public string ComputerName { get; set; }
    public bool IsDomainJoined { get; set; }
    public string MachineDomain { get; set; }
    public string Workgroup { get; set; }
    public string CurrentUser { get; set; }
    public List<string> Issues { get; set; } = new();
}
