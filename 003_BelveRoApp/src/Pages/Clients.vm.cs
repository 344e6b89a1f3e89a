/*
 * Groups client cards under their employer's name and builds a firm's detail view by filling a set
 * of observable lists: standing, marks, people, introductions, dates, trips, news and history.
 * Opening a firm bumps a sequence counter, reads the firm and fills the lists at once. It then
 * loads the firm's places and contracts together, and redraws the place lines only if the same
 * firm is still on screen. FillFirm clears every list before refilling it. The static helpers
 * Reach, WhereLine and Offices turn the firm's two office records into text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

public sealed partial class ClientsPageViewModel : PageViewModel
{
    /// <summary>
    /// Each card's group comes from its row in _all, keyed by client id, and only rows with a
    /// FirmId and a non-empty firm name count. Cards with no firm fall into a group keyed by the
    /// empty string, which is added last. For example, cards from two firms plus one independent
    /// give three groups, the last titled "Other clients". If every card is unfiled, there is one
    /// group with an empty title.
    /// </summary>
    private void FillCardGroups()
    {
        CardGroups.Clear();
        var firmOf = _all.Where(r => r.Summary.FirmId.HasValue && r.Summary.Firm is { Length: > 0 })
                         .ToDictionary(r => r.Id, r => r.Summary.Firm!);
        var grouped = Cards.GroupBy(c => firmOf.GetValueOrDefault(c.Id) ?? "").ToList();
        // Firm groups keep the order in which their first card appears in Cards.
        foreach (var group in grouped.Where(g => g.Key.Length > 0).ToList())
            CardGroups.Add(new(group.Key, [.. group]));
        if (grouped.FirstOrDefault(g => g.Key.Length == 0) is { } unfiled)
            CardGroups.Add(new(grouped.Count > 1 ? "Other clients" : "", [.. unfiled]));
    }

    public bool HasFirmMark => FirmMark is not null;
    public ObservableCollection<Chip> FirmTags { get; } = [];
    public ObservableCollection<Stat> FirmStats { get; } = [];

    // What the firm lets you see: the relationship's reports, the detail you've bought from it, and the register.
    public ObservableCollection<KnownLine> FirmFacts { get; } = [];
    public ObservableCollection<KnownLine> FirmMarks { get; } = [];
    public ObservableCollection<FirmPersonRow> FirmPeople { get; } = [];

    // The firm's own travel: who else joins its shuttles, and the trips it makes when meetings or moves call.
    public ObservableCollection<FirmPersonRow> FirmIntroduced { get; } = [];
    public ObservableCollection<KnownLine> FirmUnmet { get; } = [];
    public ObservableCollection<ClientTripRow> FirmShuttles { get; } = [];
    public ObservableCollection<KnownLine> FirmDates { get; } = [];
    public ObservableCollection<ClientTripRow> FirmTrips { get; } = [];
    public ObservableCollection<KnownLine> FirmTravelGaps { get; } = [];
    /// <summary>
    /// These flags only read the current counts, so they are accurate only after the lists are
    /// filled.
    /// </summary>
    public bool HasFirmIntroduced => FirmIntroduced.Count > 0;
    public bool HasFirmShuttles => FirmShuttles.Count > 0;
    public bool HasFirmDates => FirmDates.Count > 0;
    public bool HasFirmTrips => FirmTrips.Count > 0;
    public ObservableCollection<KnownLine> FirmNews { get; } = [];
    public ObservableCollection<KnownLine> FirmHistory { get; } = [];

    public bool HasFirmHistory => FirmHistory.Count > 0;

    [RelayCommand]
    private Task OpenFirmAsync(FirmRow? row) => row is null ? Task.CompletedTask : ShowFirmAsync(row.Id);

    [RelayCommand]
    private void AllFirms() => View = FirmsView;

    // A colleague in the shuttle opens their own file: the parties to it lead into one another the way the firm's do.
    [RelayCommand]
    private async Task OpenPersonAsync(FirmPersonRow? row)
    {
        if (row is null) return;
        // The view switches back to the clients view before the person's file loads, so the file
        // opens there rather than on the firm page.
        View = "Clients";
        await ShowAsync(row.Id);
    }

    private async Task ShowFirmAsync(Guid id)
    {
        // Every call takes a new number. If another firm is opened while this read is awaited, the
        // older call sees a different _firmSeq and returns without touching the page.
        var seq = ++_firmSeq;
        FirmView? firm = null;
        try { firm = await _clients.FirmAsync(id); }
        catch (Exception ex) { _logger.LogWarning(ex, "Reading a firm failed"); }
        if (seq != _firmSeq) return;
        // The map is cleared only when switching to a different firm, so reopening the same firm
        // keeps it.
        if (_shownFirm != id) { Earth = null; EarthPlace = null; }
        // This must be set before FillFirm, which reads _shownFirm to name an unknown firm.
        _shownFirm = id;
        View = FirmView;
        // FillFirm runs even when the read failed or found nothing, so the "don't know this firm
        // yet" message is shown.
        FillFirm(firm);
        if (firm is null) return;
        // The places of its offices and of the trips it made, the shuttle's other pairings, and the firm's side of the book.
        var places = FirmPlacesAsync(firm);
        var shuttles = FirmContractsAsync(firm);
        Observe(places, shuttles);
        var found = await places;
        var book = await shuttles;
        // After the awaits, the user may have left the firm view or opened another firm, and any
        // of these checks failing drops the late results.
        if (seq != _firmSeq || View != FirmView || _shownFirm != id) return;
        FillPlaces(firm, found, book);
    }

    private async Task<IReadOnlyDictionary<string, AirportInfo>> FirmPlacesAsync(FirmView firm)
    {
        // Keys ignore case, so codes that differ only in case share one entry.
        var found = new Dictionary<string, AirportInfo>(StringComparer.OrdinalIgnoreCase);
        // Without the lookup service the dictionary comes back empty.
        if (_airports is not { } service) return found;
        // The codes are the head office, the other offices and the places of the firm's dates.
        // Blank codes are dropped and repeats are merged ignoring case.
        var codes = new[] { firm.Summary.HqIcao }.Concat(Offices(firm)).Concat(firm.Dates.Select(d => d.PlaceIcao))
                                                 .Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
        // All lookups run together. Missing airports come back null and are skipped, and each
        // result is stored under the code it reports.
        foreach (var info in await Task.WhenAll(codes.Select(c => service.InfoAsync(c))))
            if (info is not null) found[info.Icao] = info;
        return found;
    }

    // The contracts whose clients are people at this firm: its shuttle plan, read from the same book the clients page keeps.
    private async Task<IReadOnlyList<BelveRo.Data.ContractView>> FirmContractsAsync(FirmView firm)
    {
        if (_contracts is null) return [];
        try
        {
            // A contract qualifies when it is yours or offered to you, and either names this firm
            // or has as its client one of the firm's people.
            var people = firm.People.Select(p => p.ClientId).ToHashSet();
            return
            [
                .. (await _contracts.ListAsync()).Contracts
                .Where(v => (v.IsMine || v.IsOfferedToMe) &&
                            (v.Contract.FirmId == firm.Summary.Id || v.Contract.ClientId is { } client && people.Contains(client)))
            ];
        }
        catch (Exception ex)
        {
            // A failed read is logged at debug level and yields no contracts, so the rest of the
            // firm page still fills.
            _logger.LogDebug(ex, "The contracts weren't read for a firm's page");
            return [];
        }
    }

    private void FillFirm(FirmView? firm)
    {
        // Clearing all thirteen lists first keeps a previous firm's lines from lingering. The
        // place cache is reset to empty and the read flag to false.
        foreach (var list in (System.Collections.IList[])[FirmTags, FirmStats, FirmFacts, FirmMarks, FirmPeople, FirmIntroduced, FirmUnmet, FirmShuttles, FirmDates, FirmTrips, FirmTravelGaps, FirmNews, FirmHistory]) list.Clear();
        (_firm, _firmAt, _firmRead) = (firm, new Dictionary<string, AirportInfo>(), false);
        if (firm is null)
        {
            var shown = _shownFirm;
            // The name is looked up by id in the app's firm names. If none is found, the message
            // falls back to "this firm".
            var name = shown is { } id ? AppLinks.Current?.Names.Firms?.FirstOrDefault(n => n.Value == id).Key : null;
            FirmName = name ?? ""; FirmWhat = ""; FirmWhere = ""; FirmNextMark = ""; FirmRisk = ""; FirmMark = null;
            FirmMessage = $"You don't know {name ?? "this firm"} yet: book one of its people and it shows here.";
            Earth = null; EarthPlace = null;
            NotifyFirm();
            return;
        }
        var s = firm.Summary;
        var row = Row(s);
        FirmMessage = "";
        // When Industry is empty, the trailing comma and space are trimmed, leaving only the kind.
        var what = string.Concat(Capital(s.Kind), ", ", s.Industry).TrimEnd(',', ' ');
        var firmOfGroup = s.GroupName is { Length: > 0 } group ? string.Concat(" · part of ", group) : "";
        FirmName = s.Name; FirmWhat = string.Concat(what, firmOfGroup);
        FirmNextMark = s.NextMark; FirmRisk = s.Risk ?? ""; FirmMark = row.Mark;
        var offices = Offices(firm);
        foreach (var tag in row.Tags) FirmTags.Add(tag);
        if (firm.Discretion == "Private") FirmTags.Add(new("Private", "Muted", "", "It keeps itself out of the news: no public line names it"));
        // A short file stops here, so stats, people, trips, news and history are never filled for
        // it.
        if (firm.Short) { FillShort(firm); return; }
        var flown = firm.People.Sum(p => p.TripsFlown);
        // Standing is clamped to 0–100 for the bar.
        FirmStats.Add(new("Standing", row.Standing, s.Open ? "The account" : "Not an account yet", false, false, Math.Clamp(s.Standing, 0, 100)));
        // For example, 5 people met and 3 flown gives "3 flown with you". When the two counts are
        // equal, it reads "all flown with you".
        FirmStats.Add(new("People met", s.Travellers.ToString(NumberFormatInfo.InvariantInfo), s.TravellersFlown == s.Travellers ? "all flown with you" : $"{s.TravellersFlown} flown with you"));
        FirmStats.Add(new("Trips with you", flown.ToString(NumberFormatInfo.InvariantInfo), TripsNote(firm.Trips)));
        // Offices excludes the head office, so two other offices show as 3.
        FirmStats.Add(new("Offices", (1 + offices.Count).ToString(NumberFormatInfo.InvariantInfo), "the head office included"));
        foreach (var stat in LifeStats(firm)) FirmStats.Add(stat);
        // A mark is tinted Good when its text ends in "Reached" or ": you", or is exactly "Open".
        // Otherwise it is muted.
        foreach (var mark in firm.Marks) FirmMarks.Add(new(mark.Label, mark.Text, false,
            mark.Text.EndsWith("Reached", StringComparison.Ordinal) || mark.Text.EndsWith(": you", StringComparison.Ordinal) || mark.Text == "Open" ? "Good" : "Muted"));
        FirmMarks.Add(PreferredLine(firm));
        if (firm.Agreement is { Length: > 0 } note) FirmMarks.Add(new("Travel agreement", note));
        foreach (var roadshow in firm.Roadshows ?? []) FirmMarks.Add(new("Roadshow", roadshow));
        FirmMarks.Add(s.Risk is { Length: > 0 } risk
            ? new KnownLine("After a takeover", risk, false, s.AtRisk ? "Warn" : "Muted")
            : new KnownLine("After a takeover", "Nothing at stake: no takeover has put your account at risk"));
        // Other firms make their plans about the same account, so the offers and the hostility that overrule it are named where they stand.
        if (s.Talks is { Length: > 0 } talks) FirmMarks.Add(new("In talks", talks, false, "Info"));
        // Loyalty is shown without decimals in invariant culture, with "trip" pluralised unless
        // exactly one. The tone follows the note. The card is taken from the matching row in _all
        // and may be null.
        foreach (var p in firm.People) FirmPeople.Add(new(p.ClientId, p.Name, p.Role, string.Create(CultureInfo.InvariantCulture, $"Loyalty {p.Loyalty:0} · {p.TripsFlown} trip{(p.TripsFlown == 1 ? "" : "s")}"),
            p.Note, p.Note == "Won't fly with you" ? "Bad" : p.Note == "Books for the account" ? "Good" : "Muted",
            _all.FirstOrDefault(r => r.Id == p.ClientId)?.Card, Math.Clamp(p.Loyalty, 0, 100), true));
        foreach (var p in firm.Introduced) FirmIntroduced.Add(new(p.ClientId, p.Name, p.Role, "", p.Note, "Info"));
        var lead = MarkOf(firm, "Colleagues introduced");
        // The hint names the standing needed from the "Colleagues introduced" mark when the firm
        // has one, and gives a general hint otherwise.
        FirmUnmet.Add(new("Its other people", NotLearned, false, "", true, lead is null ? "The firm introduces its colleagues after good trips as its account with you grows." : $"The firm introduces a colleague after a good trip once its account with you stands {lead.Label.ToLowerInvariant()} ({Status(lead)})."));
        foreach (var date in firm.Dates) FirmDates.Add(new(date.StartUtc.ToString("ddd d MMM", CultureInfo.InvariantCulture), $"{date.Title} · {date.PlaceIcao} · {date.Aboard}"));
        foreach (var trip in firm.Trips ?? [])
            FirmTrips.Add(new($"{Dates.Day(trip.DepartsUtc)}  ·  {trip.ClientName}", trip.Route, Usd.Text(trip.Price),
                trip.Outcome != TripOutcome.None ? new Chip(Words(trip.Outcome.ToString()), Tones.Outcome(trip.Outcome), "", "") : new Chip(Words(trip.Status.ToString()), trip.Status is TripStatus.Booked ? "Info" : "Muted", "", "")));
        foreach (var item in firm.News ?? []) FirmNews.Add(new(item.Label, item.Text));
        // Null news means nothing has been learned. An empty list means there is genuinely
        // nothing, worded differently for a private firm.
        if (FirmNews.Count == 0) FirmNews.Add(firm.News == null ? new("In the news", NotLearned, Unknown: true)
            : new KnownLine("In the news", firm.Discretion == "Private" ? "Nothing: it keeps itself out of the news" : "Nothing about it yet"));
        foreach (var item in firm.History) FirmHistory.Add(new(item.Label, item.Text));
        // The place lines are drawn first with the empty cache and no contracts. ShowFirmAsync
        // draws them again once the places and book arrive.
        FillPlaces(firm, _firmAt, null);
    }

    // Its reach and its shape: the head office, and the offices around it with what they tell you.
    internal static IEnumerable<KnownLine> Reach(FirmView firm, Func<string, string> place)
    {
        // A network of one office or none gives no reach lines.
        if (firm.Network is not { Count: > 1 } network) yield break;
        var known = network.Count(o => o.KnownPeople > 0);
        // For example, 4 offices with known people at one gives "1 of its 4 offices". With the
        // global account, " · its global account" is appended.
        yield return new("Your reach", (known == 0
            ? $"None of its {network.Count} offices yet" : $"{known} of its {network.Count} offices") + (firm.GlobalAccount ? " · its global account" : ""),
            false, firm.GlobalAccount ? "Good" : "",
            Unknown: false, How: firm.GlobalAccount ? "Preferred at two offices or more: its visits between offices and its global meeting come to you first." : "Be preferred at two of its offices and its travel between them comes to you first.");
        // Each office line joins its place, people, standing, preferred status and health. Empty
        // parts are dropped, and a "Steady" health is left out.
        foreach (var office in network)
            yield return new(office.HeadOffice ? "Head office" : "Office",
                string.Join(" · ", new[] { place(office.Icao), office.KnownPeople == 0 ? "no one you know" : $"{office.KnownPeople} known", office.KnownPeople > 0 ? $"standing {office.Standing:0}" : "",
                                          office.Preferred ? "you're its preferred operator" : "", office.Health is { } health and not "Steady" ? health : "" }
                    .Where(x => x.Length > 0)), false, office.Preferred ? "Good" : "");
    }

    // Where the firm does business and at what remove: the head office, then the place it's an office in, now or by history.
    internal static string WhereLine(FirmView firm, Func<string, string> place)
    {
        var head = firm.Summary.HqIcao;
        var registered = firm.Network?.FirstOrDefault(o => o.HeadOffice);
        // When the network's head office differs from the summary's head office, the firm shown is
        // one office of a wider network, and the line says so.
        if (registered is not null && !string.Equals(registered.Icao, head, StringComparison.OrdinalIgnoreCase))
            return $"Its office in {place(head)}, of a network with its head office in {place(registered.Icao)}";
        var offices = Offices(firm);
        // For example, one other office names it, two are joined by Join, and three or more are
        // given only as a count.
        return $"Head office in {place(head)}" + offices.Count switch
        {
            0 => "",
            1 => $", an office in {place(offices[0])}",
            2 => $", offices in {Join(offices.Select(place).ToList())}",
            _ => $", with {offices.Count} other offices"
        };
    }

    // Its offices, by both records: the ones it lists, and the ones in its network.
    private static List<string> Offices(FirmView firm) =>
        ((IEnumerable<string>)[.. firm.Offices, .. firm.Network?.Select(o => o.Icao) ?? []])
        .Where(o => !string.Equals(o, firm.Summary.HqIcao, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
