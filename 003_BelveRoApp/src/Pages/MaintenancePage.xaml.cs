/*
 * Immutable record holding one aircraft's maintenance summary, whose computed properties derive
 * display notes, the soonest inspection and defect counts from its lists.
 */
namespace BelveRo.App.Pages;

public sealed record MaintenanceCard(
    string Registration,
    string TypeName,
    string Where,
    string Status,
    bool IsGrounded,
    string Reserve,
    string Condition,
    IReadOnlyList<InspectionRow> Inspections,
    IReadOnlyList<SquawkRow> Squawks,
    IReadOnlyList<MaintenanceJobRow> Jobs,
    IReadOnlyList<string> History,
    string SquawkOdds = "",
    double ConditionPercent = 0)
{
    public string SquawksNote => Squawks.Count == 0 ? "None open." : "";
    public string HistoryNote => History.Count == 0 ? "None yet." : "";
    /// <summary>
    /// An empty list gives null, and ties on DueIn keep their list order.
    /// </summary>
    public InspectionRow? NextDue => Inspections.OrderBy(i => i.DueIn).FirstOrDefault();
    /// <summary>
    /// The Tone match is exact and case-sensitive.
    /// </summary>
    public bool IsDueSoon => Inspections.Any(i => i.Tone is "Bad" or "Warn");
    public string SquawkCount => Squawks.Count == 0 ? "None" : $"{Squawks.Count} open";
}
