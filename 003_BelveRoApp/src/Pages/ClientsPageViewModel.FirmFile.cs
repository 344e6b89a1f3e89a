/*
 * Builds the client-firm file on the clients page. It turns a firm's view into fact lines, stats,
 * contract rows, gap lines and a globe of its offices and dated events, and it sends notes or
 * gifts through the server. FillShort fills a firm known only through its group and then calls
 * FillPlaces, which fills the shuttle and gap collections and raises the firm's Has flags. Once
 * contracts are read, FillPlaces also sets the read flag and draws the Earth. The FirmOpen room
 * redraws that Earth on each change, but only after that flag is set and while the firm view is
 * shown. Sending a gesture calls ShowAsync again for the shown id.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.App.Dialogs;
using BelveRo.App.Shell;
using BelveRo.Core.Accounts;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class ClientsPageViewModel : PageViewModel
{
    /// <summary>
    /// Fills the firm file's facts, its shuttles and the gaps still to learn, then
    /// shows its Earth once its contracts have been read.
    /// </summary>
    private void FillPlaces(FirmView firm, IReadOnlyDictionary<string, AirportInfo> at, IReadOnlyList<ContractView>? contractViews)
    {
        // Kept in a field so ShowFirmEarth can use it later, including on room changes after this
        // call; it is read there with !, so it must be set before any redraw.
        _firmAt = at;
        var offices = Offices(firm);
        FirmWhere = WhereLine(firm, p => Town(at, p));
        // True when any of its known people names "You" as preferred operator; it is handed to
        // Facts along with the offices.
        var charterOperator = firm.People.Any(p => p.PreferredOperator == "You");
        FirmFacts.Clear();
        // FirmFacts is cleared once and then refilled by Facts and then Reach, so reach lines
        // always follow the fact lines.
        foreach (var f in Facts(firm, offices, p => Town(at, p), charterOperator)) FirmFacts.Add(f);
        foreach (var r in Reach(firm, p => Town(at, p))) FirmFacts.Add(r);
        FirmShuttles.Clear();
        FirmTravelGaps.Clear();
        // A null list, as FillShort passes, adds no shuttle rows and no shuttle gap, and the
        // method returns below before setting the read flag or drawing the Earth.
        if (contractViews != null)
        {
            foreach (var v in contractViews) FirmShuttles.Add(ContractRow(v));
            // The shuttle gap appears only when the firm has no contract rows. With a mark whose
            // text is "A shuttle for its people: Pending", the bracket reads "(pending)".
            if (FirmShuttles.Count == 0)
            {
                var shuttle = MarkOf(firm, "A shuttle for its people");
                FirmTravelGaps.Add(shuttle != null
                    ? new KnownLine("A shuttle", "None with you yet", false, "",
                        Unknown: false, $"Offered {shuttle.Label.ToLowerInvariant()} on its account with you ({Status(shuttle)}).", null)
                    : new KnownLine("A shuttle", "None with you yet"));
            }
        }
        // FirmDates isn't filled here, so this gap depends on the dates having been filled before
        // the call.
        if (FirmDates.Count == 0)
            FirmTravelGaps.Add(new KnownLine("Board meetings", NotLearned, false, "",
                Unknown: true, "Its board meetings and offsites show here once one of its people you know is going.", null));
        // The total of TripsFlown over its known people: people with 2 and 3 trips give "5 in
        // all". The line shows only while the firm's trip list is null and the total is above
        // zero.
        var owed = firm.People.Sum(p => p.TripsFlown);
        if (firm.Trips == null && owed > 0)
            FirmTravelGaps.Add(new KnownLine("Its trips with you", $"{owed} in all", false, "",
                Unknown: false, "Each one shows here once the server lists them.", null));
        // Raised before the early return so the Has flags update even when contracts haven't been
        // read.
        NotifyFirm();
        if (contractViews == null) return;
        // Set only after a non-null contract list; FirmOpen's change handler checks it before
        // redrawing.
        _firmRead = true;
        ShowFirmEarth(firm);
    }

    /// <summary>The firm's Earth over the room's ground, or only its head office when there's no Earth to show.</summary>
    private void ShowFirmEarth(FirmView firm)
    {
        // When FirmGround finds the reported area too small, or FirmEarth finds no head office in
        // the catalogue, Earth is null and the head office alone is shown instead, provided HqIcao
        // has at least three characters.
        Earth = FirmGround(FirmOpen) is { } ground ? FirmEarth(firm, _firmAt!, ground) : null;
        EarthPlace = Earth == null && firm.Summary.HqIcao.Length >= 3
            ? new EarthPlace(firm.Summary.HqIcao, "Head office", true) : null;
    }

    /// <summary>The firm's last flown trip, or else its next booked one; empty when neither is known.</summary>
    internal static string TripsNote(IReadOnlyList<FirmTripRow>? trips)
    {
        // A null list gives an empty note. A flown trip always wins over a booked one, even when
        // the booked trip is nearer.
        if (trips == null) return "";
        // MaxBy picks the latest flown departure and MinBy below picks the earliest booked or
        // confirmed one; both give null when nothing matches, which ends in "".
        var last = trips.Where(t => t.Status == TripStatus.Completed).MaxBy(t => t.DepartsUtc);
        if (last != null) return "the last " + Dates.Short(last.DepartsUtc);
        var next = trips.Where(t => t.Status is TripStatus.Booked).MinBy(t => t.DepartsUtc);
        return next == null ? "" : "next " + Dates.Short(next.DepartsUtc);
    }

    /// <summary>
    /// The room the firm's Earth opens into: each change redraws the firm's Earth
    /// while the firm view is shown and its file has been read.
    /// </summary>
    public EarthOpening FirmOpen => _firmOpen ??= Opened(new EarthOpening(), () =>
    {
        // The handler reads _firm at the moment of the change, so it follows whichever firm is
        // shown then, not the one at creation.
        if (View == FirmView && _firmRead && _firm is { } firm) ShowFirmEarth(firm);
    });

    /// <summary>Wires the opening's change to the given action.</summary>
    private static EarthOpening Opened(EarthOpening opening, Action changed)
    {
        // FirmOpen creates the opening through ??=, so this handler is attached only once.
        opening.Changed += changed;
        return opening;
    }

    /// <summary>
    /// The ground the firm's Earth is framed in, as fractions of the panel: the area
    /// the room reports, inset a little (none when it's too small), and the top
    /// right until the room reports one.
    /// </summary>
    internal static Rect? FirmGround(EarthOpening room)
        => room.Reported
            ? room.Area is { IsEmpty: false, Width: > 0.04, Height: > 0.08 } a
                ? new Rect(a.X + 0.01, a.Y + 0.02, a.Width - 0.02, a.Height - 0.04)
                : null
            : new Rect(0.66, 0.08, 0.31, 0.36);

    /// <summary>
    /// The firm's life as file lines: the firms of its group, when it was founded,
    /// its health and whether it has closed.
    /// </summary>
    internal static IEnumerable<KnownLine> LifeFacts(FirmView firm)
    {
        var summary = firm.Summary;
        // The group's other firms you know by name, then how many you don't.
        foreach (var m in (firm.Group ?? Array.Empty<FirmGroupRow>()).Where(g => g.Known && !g.Head))
            yield return new KnownLine("Its group", m.Name);
        // Known members that aren't the head are named above; unknown ones are only counted. 1
        // gives "1 more firm you don't know" and 3 gives "3 more firms you don't know".
        if (firm.GroupUnknown > 0)
        {
            var more = $"{firm.GroupUnknown} more firm{(firm.GroupUnknown == 1 ? "" : "s")} you don't know";
            yield return new KnownLine("Its group", more, false, "", Unknown: true,
                "A firm of its group shows here by name once you've booked one of its people.");
        }
        if (firm.FoundedUtc is { } founded)
            yield return new KnownLine("Founded", FirmLife.MonthWords(founded));
        // With a since date this reads "Struggling, " followed by the since words. The tone is
        // Warn for "Struggling", Good for "Growing" and none otherwise.
        if (summary.Health is { Length: > 0 } health)
            yield return new KnownLine("Health",
                summary.HealthSinceUtc is { } since ? $"{health}, {FirmLife.SinceWords(since)}" : health,
                false, health == "Struggling" ? "Warn" : health == "Growing" ? "Good" : "");
        // Yielded after the health line, so a closed firm can show both its health and its
        // closing.
        if (summary.ClosedUtc is { } closedUtc)
            yield return new KnownLine("Closed", FirmLife.ClosedWords(closedUtc), false, "Muted");
    }

    /// <summary>The firm's life as stats: closed or its health, and the size of its group.</summary>
    internal static IEnumerable<Stat> LifeStats(FirmView firm)
    {
        var summary = firm.Summary;
        // Closing takes precedence, so a closed firm shows no health stat.
        if (summary.ClosedUtc is { } closed)
            yield return new Stat("Closed", Dates.Short(closed), "its people moved on");
        else if (summary.Health is { Length: > 0 } health)
            yield return new Stat("Health", health, FirmLife.SinceWords(summary.HealthSinceUtc));
        // Shown only when Group has rows; the count adds one, the rows and the unknown count. Two
        // rows and three unknown give "6 firms". The subtitle is "under" plus the group name, or
        // "it heads it" when the name is empty.
        if (firm.Group is { Count: > 0 } group)
            yield return new Stat("Its group", $"{1 + group.Count + firm.GroupUnknown} firms",
                summary.GroupName is { Length: > 0 } name ? "under " + name : "it heads it");
    }

    /// <summary>
    /// The short file of a firm you know only through its group: its life stats and
    /// the lines not learned yet, then its places.
    /// </summary>
    private void FillShort(FirmView firm)
    {
        // Only the stats are learned facts; the account, people and news lines added below are
        // placeholders marked as not learned.
        foreach (var stat in LifeStats(firm)) FirmStats.Add(stat);
        FirmMarks.Add(new KnownLine("Its account with you", NotLearned, false, "", Unknown: true,
            "Book one of its people and its account with you shows here."));
        FirmUnmet.Add(new KnownLine("Its people", NotLearned, false, "", Unknown: true,
            "You know this firm through its group: its people show here once you book one."));
        FirmNews.Add(new KnownLine("In the news", NotLearned, Unknown: true));
        // Passing null contracts means FillPlaces never sets the read flag or draws the Earth.
        // _firmAt is read with !, so an earlier fill must already have set it.
        FillPlaces(firm, _firmAt!, null);
    }

    /// <summary>
    /// The preferred-operator line: you, none named, the operator it names, or not
    /// learned yet (saying why for a firm that keeps itself private).
    /// </summary>
    private static KnownLine PreferredLine(FirmView firm) => firm.PreferredOperator switch
    {
        "You" => new KnownLine("Preferred operator", "You", false, "Good"),
        "None" => new KnownLine("Preferred operator", "None named yet"),
        { Length: > 0 } named => new KnownLine("Preferred operator", named),
        _ => firm.Summary.Preferred
            ? new KnownLine("Preferred operator", "You", false, "Good")
            : new KnownLine("Preferred operator", NotLearned, false, "", Unknown: true,
                firm.Discretion == "Private"
                    ? "It keeps itself out of the news, so its choice isn't public: you'd know at once if it named you."
                    : ""),
    };

    /// <summary>The firm's first mark whose text starts with what it <b>brings</b>.</summary>
    private static IntelRow? MarkOf(FirmView firm, string brings)
        => firm.Marks.FirstOrDefault(m => m.Text.StartsWith(brings, StringComparison.Ordinal));

    /// <summary>A mark's status after its ": ", lower-cased at the start, for the line's bracket.</summary>
    private static string Status(IntelRow mark)
    {
        // Without ": " the whole text is used as the status.
        var colon = mark.Text.IndexOf(": ", StringComparison.Ordinal);
        var status = colon < 0 ? mark.Text : mark.Text[(colon + 2)..];
        // The empty case returns early because indexing status[0] would throw on an empty string.
        // "Pending review" becomes "pending review".
        return status.Length == 0 ? status : char.ToLowerInvariant(status[0]) + status[1..];
    }

    /// <summary>
    /// A contract as a row: its route, its tag, the price per flight, its status,
    /// and the offer's closing time while it's offered to you.
    /// </summary>
    private static ClientTripRow ContractRow(ContractView v)
    {
        var c = v.Contract;
        // A charter reads "EGLL season". A standing contract uses its first pattern entry, or
        // origin → destination when there's none. Any other kind reads origin ⇄ destination.
        var route = c.Kind switch
        {
            ContractKind.Season => c.OriginIcao + " season",
            ContractKind.Shuttle => v.Pattern.FirstOrDefault() ?? c.OriginIcao + " → " + c.DestinationIcao,
            _ => c.OriginIcao + " ⇄ " + c.DestinationIcao,
        };
        // An offer to you overrides the status. An active contract shows its progress, such as "3
        // of 10 flown". Any other status shows in words, with the Bad tone only for Ended.
        var status = v.IsOfferedToMe
            ? new Chip(c.RenewalOfContractId == null ? "Offered to you" : "Renewal offered", "Direct")
            : c.Status == ContractStatus.Active
                ? new Chip($"{c.FlownCount} of {c.Occurrences} flown", "Info")
                : new Chip(Words(c.Status.ToString()), c.Status == ContractStatus.Ended ? "Bad" : "Muted");
        // An offer with an expiry shows its closing time in UTC with a trailing Z. Otherwise the
        // date range ends a day before EndsUtc, so an end of 01 Jul reads 30 Jun.
        return new ClientTripRow(
            When: v.IsOfferedToMe && c.OfferExpiresUtc is { } until
                ? "Yours until " + until.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z"
                : c.StartsUtc.ToString("dd MMM", Formats.Usd) + " – " + c.EndsUtc.AddDays(-1).ToString("dd MMM yyyy", Formats.Usd),
            Route: route + "  ·  " + v.Tag,
            Price: Usd.Text(c.PricePerOccurrence) + "/flight",
            Chip: status,
            EventChip: new Chip(c.FirmId != null ? "The firm's shuttle" : ContractRules.KindName(c.Kind), "Info", "IconRefresh"));
    }

    /// <summary>
    /// An airport's town from the catalogue, its short name where it has no town,
    /// and the bare ICAO when it isn't in the catalogue.
    /// </summary>
    private static string Town(IReadOnlyDictionary<string, AirportInfo> at, string icao)
        => at.TryGetValue(icao, out var a)
            ? a.Municipality is { Length: > 0 } town ? town : a.Name is { Length: > 0 } name ? ShellViewModel.Short(name) : icao
            : icao;

    /// <summary>"A, B and C"; empty for none.</summary>
    private static string Join(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1],
    };

    /// <summary>
    /// An Earth of the firm's own places, framed on its head office: its offices,
    /// with a leg out to each from the head office, and its dated events at their
    /// place. None when the head office isn't in the catalogue.
    /// </summary>
    internal static EarthView? FirmEarth(FirmView firm, IReadOnlyDictionary<string, AirportInfo> at, Rect open, EarthGround? ground = null)
    {
        // Gives null for an ICAO missing from the catalogue, which skips that place below.
        GeoPoint? At(string icao)
            => at.TryGetValue(icao, out var airport) ? new GeoPoint(airport.Latitude, airport.Longitude) : null;

        // Callers that pass no ground get EarthGround.Now.
        var earthGround = ground ?? EarthGround.Now;
        var summary = firm.Summary;
        // No globe at all without coordinates for the firm's head office.
        if (At(summary.HqIcao) is not { } hq) return null;
        // A head office is looked up only when the network lists more than one office. Otherwise
        // headOffice stays null, the HQ counts as the head office and the brand is the firm's full
        // name.
        var headOffice = firm.Network is { Count: > 1 }
            ? firm.Network.FirstOrDefault(o => o.HeadOffice)?.Icao
            : null;
        var isHead = headOffice == null || string.Equals(headOffice, summary.HqIcao, StringComparison.OrdinalIgnoreCase);
        var brand = headOffice == null ? summary.Name : FirmNetworks.BrandOf(summary.Name);
        var pins = new List<EarthPin>
        {
            new EarthPin(hq, EarthPinKind.Home, "airport:" + summary.HqIcao,
                $"{summary.HqIcao} {Town(at, summary.HqIcao)}\n{(isHead ? "The head office of " + brand : "This office of " + brand)}", 0, null),
        };
        var labels = new List<EarthLabel>
        {
            new EarthLabel(hq, summary.HqIcao, Town(at, summary.HqIcao), isHead ? "Head office" : "This office"),
        };
        var legs = new List<EarthLeg>();
        // Seeded with the HQ, compared case-insensitively, so no office or event gets a second pin
        // on it. An event at an office's airport gets no pin of its own either.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { summary.HqIcao };
        foreach (var icao in Offices(firm))
        {
            // seen.Add runs before the catalogue check, so an uncatalogued ICAO is still marked
            // seen. Only offices get a leg from the HQ.
            if (!seen.Add(icao) || At(icao) is not { } office) continue;
            var isHeadOffice = string.Equals(icao, headOffice, StringComparison.OrdinalIgnoreCase);
            pins.Add(new EarthPin(office, EarthPinKind.Office, "airport:" + icao,
                $"{icao} {Town(at, icao)}\n{(isHeadOffice ? "The head office of " + brand : "An office of " + brand)}", 0,
                isHeadOffice ? "Head office" : Town(at, icao) + " office"));
            legs.Add(new EarthLeg(hq, office, EarthLegKind.Ahead));
        }
        // When several events share a place, only the first one is pinned.
        foreach (var date in firm.Dates)
        {
            if (!seen.Add(date.PlaceIcao) || At(date.PlaceIcao) is not { } place) continue;
            pins.Add(new EarthPin(place, EarthPinKind.Event, "airport:" + date.PlaceIcao,
                $"{date.PlaceIcao} {Town(at, date.PlaceIcao)}\n{date.Title}, {date.StartUtc.ToString("ddd d MMM", CultureInfo.InvariantCulture)}", 0, null));
        }
        // Every pin's point is framed inside the open rect, with labels only for the HQ. A null
        // frame makes the whole result null.
        var view = EarthLayers.Frame([.. pins.Select(p => p.At)], open, earthGround, labels);
        return view?.With(legs, EarthLayers.KeepApart(view, pins, labels, earthGround), labels);
    }

    /// <summary>
    /// Called from FillPlaces after its collections change, so bindings on these flags read them
    /// again.
    /// </summary>
    private void NotifyFirm()
    {
        OnPropertyChanged(nameof(HasFirmIntroduced));
        OnPropertyChanged(nameof(HasFirmShuttles));
        OnPropertyChanged(nameof(HasFirmDates));
        OnPropertyChanged(nameof(HasFirmTrips));
        OnPropertyChanged(nameof(HasFirmHistory));
    }

    /// <summary>The gestures open on the firm's file: a note or a gift for each.</summary>
    public ObservableCollection<GestureRow> GestureRows { get; } = new();

    /// <summary>
    /// Computed from the row count and raised only by ShowGestures.
    /// </summary>
    public bool HasGestures => GestureRows.Count > 0;

    /// <summary>
    /// Null offers simply leave the rows empty.
    /// </summary>
    private void ShowGestures(IReadOnlyList<GestureOffer>? offers)
    {
        GestureRows.Clear();
        // Loyalty uses one optional decimal: 2.5 shows "+2.5 loyalty" and 2.0 shows "+2 loyalty".
        foreach (var o in offers ?? Array.Empty<GestureOffer>())
            GestureRows.Add(new GestureRow(o.Key, Capital(o.What), o.AtUtc.ToString("MMM d", Formats.Usd),
                Usd.Text(o.GiftUsd), $"+{o.NoteLoyalty:0.#} loyalty", $"+{o.GiftLoyalty:0.#} loyalty", o.Blocked));
        OnPropertyChanged(nameof(HasGestures));
    }

    [RelayCommand] private Task SendNoteAsync(GestureRow row) => SendGestureAsync(row, "note");

    [RelayCommand] private Task SendGiftAsync(GestureRow row) => SendGestureAsync(row, "gift");

    private async Task SendGestureAsync(GestureRow row, string kind)
    {
        // Nothing is sent when no item is shown or the row can't be sent.
        if (_shown is not { } id || !row.CanSend) return;
        // Only gifts ask for confirmation; notes go out at once.
        if (kind == "gift" && !AppDialog.Confirm(
                $"Send a gift for {row.What.ToLowerInvariant()}, {row.Gift}?", "Send it", "Not now"))
            return;
        try
        {
            // kind is "note" or "gift", fixed by the two commands above.
            var result = await _clients.SendGestureAsync(id, row.Key, kind);
            Message = result.Message;
            // The server's message is set first, then the shown item is loaded again.
            await ShowAsync(_shown);
        }
        catch (Exception ex)
        {
            // A failure in sending or in reloading ends here as a logged error and a message,
            // rather than propagating out of the command.
            _logger.LogError(ex, "Sending the gesture failed");
            Message = "Couldn't send it: " + ex.Message;
        }
    }

    /// <summary>
    /// Six facts are always listed. "Open until" is added only when the card has an offer expiry,
    /// split into its day and its UTC time. Hours use one optional decimal, so 12.5 gives "12.5 h"
    /// and 10 gives "10 h". The area uses N0, with no decimals.
    /// </summary>
    internal static IReadOnlyList<Fact> OfferFacts(JetCardRow card, JetCardTerms terms)
        => new[]
        {
            new Fact("Hours", string.Create(Inv, $"{card.Hours:0.#} h"), "prepaid"),
            new Fact("Rate", Usd.Text(card.RatePerHour), "an hour"),
            new Fact("Price", Usd.Text(card.Price), "paid now"),
            new Fact("Notice", string.Create(Inv, $"{terms.CallNoticeHours:0.#} h"), string.Create(Inv, $"peak day {terms.PeakNoticeHours:0.#} h")),
            new Fact("Area", string.Create(Inv, $"{terms.ServiceAreaNm:N0} nm"), "round the base"),
            new Fact("Sub-charter", string.Create(Inv, $"{terms.CommitHours:0.#} h out"), "at your cost"),
        }.Concat(card.OfferExpiresUtc == null ? Array.Empty<Fact>() : new[]
        {
            new Fact("Open until", card.OfferExpiresUtc.Value.ToString("ddd dd MMM", Inv),
                card.OfferExpiresUtc.Value.ToString("HH:mm", Inv) + "Z"),
        }).ToList();
}
