/*
 * Pairs a compatibility state with its list of issues, and each issue defaults to LossRisk
 * severity. Only the Editable state allows lossless saving and editing; every other state makes
 * the report read-only.
 */
namespace CalleVia.Models;

public sealed record WordCompatibilityIssue(
    string Code,
    string Message,
    WordCompatibilityIssueSeverity Severity = WordCompatibilityIssueSeverity.LossRisk);

public sealed record WordCompatibilityReport(
    WordCompatibilityState State,
    IReadOnlyList<WordCompatibilityIssue> Issues)
{
    public bool CanSaveLosslessly => State == WordCompatibilityState.Editable;
    public bool CanEdit => CanSaveLosslessly;
    public bool RequiresNormalizedSaveCopy => !CanSaveLosslessly;
    public bool IsReadOnly => RequiresNormalizedSaveCopy;
}
