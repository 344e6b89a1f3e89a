/*
 * A ranking row shared by companies and regions, with the colours it may carry and the link target
 * it resolves to.
 */
using BelveRo.Core.Companies;

namespace BelveRo.App.Pages;

/// <summary>One line on a ranking: the same shape for a company and for a region, both of them links.</summary>
/// <param name="Share">0-100: how much of it this line is, drawn behind the line where a company holds an area.</param>
/// <param name="Hidden">It does not publish, so its Code is blank and the line links nowhere.</param>
/// <param name="Look">The line's colours, where the ranking carries any.</param>
public sealed record RankingLine(string Rank, string Name, string Code, bool IsNpc, string Value, string Detail, string Region, bool IsYou, string Note, double Share = 0, bool Hidden = false, CompanyLook? Look = null)
{
    public bool HasLook => Look is not null;

    /// <summary>
    /// NPC lines always link to the operator by Name, even when Hidden. Other lines link by Code
    /// only when they are not hidden and Code is non-empty; otherwise the result is empty.
    /// </summary>
    public string Goes => IsNpc ? "operator:" + Name : (!Hidden && Code.Length > 0 ? "company:" + Code : "");
}
