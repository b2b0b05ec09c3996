/*
 * Holds one assessment result as plain strings, each defaulting to empty: status, category, item,
 * message, and the expected and actual values.
 */
namespace AEGIS.Models;

public sealed class AssessmentFinding
{
    public string Status { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Item { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string Expected { get; init; } = string.Empty;
    public string Actual { get; init; } = string.Empty;
}
