/*
 * Words a LateCard's lateness facts and remedy effects as invariant-culture strings for the Trip
 * page. Rows, AtText and Question return empty output when card.Late is null. Effect, Remedy and
 * NoticeAlone read only the loyalty, reputation and share figures. Effect scales both losses by
 * the kept share: with 12 loyalty and a 50% share it reads "12 loyalty becomes 6". Remedy uses the
 * remedy's own WithNoticePercent when it has one. Otherwise it adds the lead share, the remedy
 * share and the rapport points and clamps the total to 0..100, so 40 + 50 + 20 gives 100.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.App.Pages;

/// <summary>
/// What the Trip page says about a late stop, and what each remedy does to the invoice.
/// Rules text, kept here because it is assembly, not arithmetic: the numbers live in
/// <see cref="LateCard"/>.
/// </summary>
public static class LateCardText
{
    /// <summary>
    /// Invariant culture keeps day names, clock times and decimal points the same whatever the
    /// user's locale.
    /// </summary>
    static System.Globalization.CultureInfo Inv => System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>The Lateness card, one row per fact the operator would otherwise leave an email to find.</summary>
    public static IReadOnlyList<LateRow> Rows(LateCard card)
    {
        // A null Late means no stop is late, so the card has no rows at all.
        var f = card.Late;
        if (f == null)
        {
            return [];
        }

        // The share from a notice already given wins over the share a notice would earn now. A
        // negative LeadMinutes is worded as after the deadline. Otherwise LeadSpan words it, with
        // 120 giving "2 h 00 min" and 50 giving "50 min".
        var share = card.NoticeSharePercent ?? card.LeadSharePercent;
        return
        [
            new("Deadline", string.Create(Inv, $"{f.DueUtc:ddd HH:mm}Z at {f.ToIcao}")),
            new("Forecast", string.Create(Inv, $"{f.ForecastUtc:HH:mm}Z, +{f.MinutesLate} min"), "Warn"),
            new("Why", f.Cause),
            new("Today it costs", string.Create(Inv, $"{card.LateLoyalty:0.#} loyalty and {card.LateReputation:0.#} reputation, in full")),
            new("A notice now", card.LeadMinutes < 0
                ? string.Create(Inv, $"{card.LeadName}, after the deadline: {share:0}% of that off if kept")
                : string.Create(Inv, $"{card.LeadName}, {LeadSpan(card.LeadMinutes)} before the deadline: {share:0}% of that off if kept")),
            new(
                "Who's told",
                (card.TellAssistant ? "Their assistant, " + card.TellName : card.TellName)
                    + (card.Channel == "captain" ? ", by the captain" : card.Channel == "crew" ? ", by the crew's dispatch" : ", by your dispatch")
                    + (card.Rapport is { } r ? " · rapport " + r.ToLowerInvariant() : "")),
        ];
    }

    /// <summary>"21:30Z, 120 min after the 19:30Z deadline" — the change the Save button applies.</summary>
    public static string AtText(LateCard card, DateTime atUtc)
    {
        // Minutes past the deadline are floored at 0, so an arrival before it reads 0 min. A due
        // time of 19:30Z and an arrival of 21:30Z give "120 min after".
        var f = card?.Late;
        return f == null
            ? ""
            : FormattableString.Invariant($"{atUtc:HH:mm}Z, {Math.Max(0, (atUtc - f.DueUtc).TotalMinutes):0} min after the {f.DueUtc:HH:mm}Z deadline");
    }

    /// <summary>Minutes as the dialog words a spin step: "2 h 00 min", "50 min".</summary>
    public static string LeadSpan(int minutes) => minutes < 60 ? $"{minutes} min" : $"{minutes / 60} h {minutes % 60:00} min";

    /// <summary>What a cut does to the two numbers the operator will be judged on.</summary>
    public static string Effect(LateCard card, double sharePercent) => FormattableString.Invariant(
        $"{card.LateLoyalty:0.#} loyalty becomes {card.LateLoyalty * (1 - sharePercent / 100):0.#}, {card.LateReputation:0.#} reputation {card.LateReputation * (1 - sharePercent / 100):0.#}");

    /// <summary>A priced remedy, shaped for a row: its price and what it does to the lateness penalty.</summary>
    public static LateRemedyRow Remedy(LateCard card, RemedyStatus r)
        => new(
            r.Key,
            r.Label,
            r.Usd is { } usd ? Usd.Text(usd) : "",
            Effect(card, r.WithNoticePercent ?? Math.Clamp(card.LeadSharePercent + r.SharePercent + card.RapportPoints, 0, 100)) + " · " + r.Note,
            r.Blocked);

    /// <summary>What a warning alone is worth when the only risk is charging for it.</summary>
    public static LateRemedyRow NoticeAlone(LateCard card)
        => new("", "The notice alone", "", Effect(card, card.NoticeSharePercent ?? card.LeadSharePercent));

    /// <summary>The sentence under what the operator is about to lose.</summary>
    public static string Question(LateCard card, DateTime atUtc)
    {
        // When the assistant is told, the name is set off by commas inside the sentence, before
        // "that".
        var f = card.Late;
        return f == null
            ? ""
            : FormattableString.Invariant(
                $"Tell {(card.TellAssistant ? "their assistant, " + card.TellName + "," : card.TellName)} that {card.ClientName} lands at {f.ToIcao} by {atUtc:HH:mm}Z?");
    }
}


