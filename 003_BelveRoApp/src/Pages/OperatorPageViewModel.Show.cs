/*
 * Puts one operator's profile on the page: the name and what it is, its chips and facts, its
 * types, aircraft and bases, what it flies now, its news, its ranks and history, the tenders met
 * against it and the bookings it took in the player's region, the companies sharing its name, and
 * its standing with the player. Every list is cleared and refilled, so a live refresh replaces
 * what was shown.
 */
using BelveRo.Core.Operators;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class OperatorPageViewModel
{
    /// <summary>Shows an operator's profile.</summary>
    private void Show(OperatorProfile p)
    {
        // The clock is read once, so every date and countdown in the profile is measured from the
        // same instant.
        var now = AppClock.UtcNow;
        HasOperator = true;
        Name = p.Name;
        // A null Style reads "An operator at …", and the closed date is appended only when
        // ClosedUtc is set.
        About = $"{p.Style ?? "An"} operator at {p.HomeIcao}, in {p.RegionName}, since {Dates.Short(p.SinceUtc, now)}"
            + (p.ClosedUtc is { } closed ? $"; closed {Dates.Short(closed, now)}" : "");
        Tags.Clear();
        // A null Style is passed to Chips as an empty string, along with whether the operator has
        // closed.
        foreach (var chip in Chips(p.Style ?? "", p.Health, p.ClosedUtc is not null)) Tags.Add(chip);

        Facts.Clear();
        Facts.Add(new Fact("Fleet", Count(p.Fleet.Count, "aircraft", "aircraft")));
        // The "0" formats round to whole numbers in the Us culture, e.g. 12.6 hours shows "13 h".
        Facts.Add(new Fact("Last 30 days", string.Create(Us, $"{p.Jobs30:0} jobs · {p.Hours30:0} h")));
        // The utilization and FBO facts are added only when known; a null or empty FBO adds no
        // row.
        if (p.UtilizationPercent is { } used) Facts.Add(new Fact("Utilization", string.Create(Us, $"{used:0}%")));
        if (p.BaseFbo is { Length: > 0 } fbo) Facts.Add(new Fact("Based at", fbo));

        Types.Clear();
        // Types are grouped by type name with the most aircraft first; OrderByDescending is
        // stable, so tied types keep their first order in Fleet.
        foreach (var type in p.Fleet.GroupBy(a => a.TypeName).OrderByDescending(g => g.Count()))
            Types.Add(new OperatorTypeRow(AircraftLabels.Name(type.Key), AircraftLabels.SimModel(type.Key),
                type.Count().ToString(Us), string.Join(", ", type.Select(a => a.Registration))));
        Aircraft.Clear();
        foreach (var a in p.Fleet)
            Aircraft.Add(new OperatorAircraftRow(a.Registration, AircraftLabels.Name(a.TypeName), a.LocationIcao,
                a.Status, a.Grounded == true ? "Bad" : "Muted"));
        Bases.Clear();
        // The home base comes first, then the bases with the most aircraft; a home base is
        // labelled "home" even if it is also a base.
        foreach (var b in p.Bases.OrderByDescending(b => b.IsHome).ThenByDescending(b => b.Aircraft))
            Bases.Add(new OperatorBaseRow(b.Icao, Count(b.Aircraft, "aircraft", "aircraft"), b.IsHome ? "home" : b.IsBase ? "base" : ""));

        Flying.Clear();
        foreach (var f in p.Flying)
            Flying.Add(new OperatorLine($"{f.FromIcao} → {f.ToIcao}", $"lands {When(f.LandsUtc, now)} · {f.Pax} pax"));
        // Each empty text is set after its list is refilled, so it matches the new contents.
        FlyingEmpty = Flying.Count == 0 ? "Nothing in the air now." : "";
        News.Clear();
        foreach (var n in p.News) News.Add(new OperatorLine(n.Headline, When(n.AtUtc, now), n.Icao, n.Tone));
        NewsEmpty = News.Count == 0 ? "No news of it yet." : "";
        Ranks.Clear();
        foreach (var r in p.Ranks)
            Ranks.Add(new OperatorLine($"{r.Measure}, {r.Period}", r.ValueText, $"{r.Rank} of {r.Of}"));
        RanksEmpty = Ranks.Count == 0 ? "Not ranked yet." : "";

        History.Clear();
        // Only the history facts present are added, so an operator with none shows an empty
        // history.
        if (p.FormerName is { } former) History.Add(new Fact("Formerly", former));
        if (p.AcquiredBy is { } buyer)
            History.Add(new Fact("Bought by", buyer + (p.AcquiredUtc is { } at ? " on " + Dates.Short(at, now) : "")));
        if (p.MergedInto is { } merged)
            History.Add(new Fact("Merged into", merged + (p.MergedUtc is { } on ? " on " + Dates.Short(on, now) : "")));

        Tenders.Clear();
        foreach (var t in p.Tenders)
            Tenders.Add(new OperatorLine(t.Title,
                t.YouWon ? "You won it" : t.TheyWon ? "They won it" : t.ClosedUtc is null ? "Open" : "Neither won it",
                Core.Economy.Usd.Text(t.TheirPrice ?? t.YourPrice), t.YouWon ? "Good" : t.TheyWon ? "Warn" : "Muted"));
        TendersEmpty = Tenders.Count == 0 ? "No tenders met against it." : "";
        Bookings.Clear();
        foreach (var b in p.InYourRegion)
            Bookings.Add(new OperatorLine($"{b.FromIcao} → {b.ToIcao}", $"from {Dates.Short(b.DepartsFromUtc, now)} · {b.Pax} pax"));
        // The empty text depends on InYourRegionIsHome.
        BookingsEmpty = Bookings.Count == 0 ? (p.InYourRegionIsHome ? "No bookings taken here lately." : "No bookings in your region.") : "";

        SameName.Clear();
        foreach (var o in p.SameName) SameName.Add(ListRow(o));
        HasSameName = SameName.Count > 0;
        // Standing is shown last, with the same instant as the rest.
        ShowStanding(p.Standing, now);
    }
}
