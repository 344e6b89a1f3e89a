/*
 * Decides whether a newly won contract is worth a poster and writes its headline, detail line and
 * key. IsNews never passes projects and passes every season block, but a shuttle only passes if
 * its agreed fee is at least MinShuttleUsd, so a 500000 shuttle qualifies under the default.
 * Headline counts a season in weeks and phrases a shuttle as won or signed depending on whether it
 * was tendered. Key is built from the contract id, so each contract gets only one poster.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Core.Contracts;

/// <summary>
/// The news desk's posters for new book: a shuttle or season that lands big enough to front the desk
/// (an ordinary run is filler).
/// </summary>
public static class ContractNews
{
    /// <summary>The kind tag on these posters.</summary>
    public const string Kind = "contract.won";

    /// <summary>
    /// Front-desk story for a contract that just landed: any season block, or a shuttle worth at least
    /// the configured minimum. Projects don't qualify. Pure — the caller supplies the agreed fee.
    /// </summary>
    public static bool IsNews(Contract c, decimal agreed, ContractNewsOptions o) =>
        o.Enabled && c.Kind != ContractKind.Project && (c.Kind == ContractKind.Season || agreed >= o.MinShuttleUsd);

    /// <summary>Poster headline: the winner plus the catch. A tendered shuttle "wins", an exclusive one
    /// "signs"; a season gets its count of weeks, since that number is the business story.</summary>
    public static string Headline(Contract c, string winner, bool tendered) =>
        c.Kind == ContractKind.Season
            ? $"{winner} takes a team's season out of {c.OriginIcao}: {NewsText.Count(c.Weeks, "week")} of road trips"
            : $"{winner} {(tendered ? "wins" : "signs")} {NewsText.WithArticle($"{NewsText.Number(c.Weeks)}-week shuttle")} " +
              $"out of {c.OriginIcao}, to {c.DestinationIcao}";

    /// <summary>Front-desk detail: the contract's tag plus its count of flights.</summary>
    public static string Detail(Contract c) => ContractRules.Tag(c) + " · " + NewsText.Count(c.Occurrences, "flight");

    /// <summary>Stable key. One contract, one poster.</summary>
    public static string Key(Contract c) => $"contract:{c.Id:N}";
}

/// <summary>
/// Options for winning-a-contract news posters.
/// </summary>
public sealed class ContractNewsOptions : NewsPosterOptions
{
    /// <summary>A non-season shuttle must be worth at least this much, so ordinary weekly runs don't page
    /// the desk; season blocks make the cut on their own.</summary>
    public decimal MinShuttleUsd { get; set; } = 500000m;

    /// <summary>
    /// Every contract poster starts with the inherited Weight set to 45, and configuration can
    /// change it afterwards.
    /// </summary>
    public ContractNewsOptions()
    {
        Weight = 45;
    }
}
