/*
 * Lays out the player's client pages from data already loaded. Fill turns one ClientCard into
 * bound properties and appends chips, stats, known lines, past trips and open jobs to the page's
 * collections, and Ties adds the card's ties. Neither method clears any collection, so each fill
 * adds to whatever those collections already hold. Filter narrows the _all rows by the Search
 * words and the Who choice, then refills Rows and the count and empty texts. LoadFirmsAsync reads
 * the firms, stops if a newer load has taken over, and builds each firm's row through Row,
 * HealthChip and MarkOf.
 */
using System.Collections.ObjectModel;
using System.Text;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

public sealed partial class ClientsPageViewModel : PageViewModel
{
    /// <summary>Lays out a client's file: their card, chips, stats, what is known of them and their trips.</summary>
    private void Fill(ClientCard card)
    {
        Client client = card.Client;
        ClientProfile profile = client.Profile;
        ClientRelation? relation = card.Relation;
        CardName = client.Name;
        CardLine = client.Company ?? "";
        CardInitials = Initials(client.Name);
        CardTone = Tones.ClientGroup(client.Group).Tone;
        // CardWords wraps the words on the card in curly quotes and CardQuote keeps them bare;
        // both are empty when there is no relation or no words.
        CardWords = relation?.CardWords is { } words ? $"“{words}”" : "";
        CardQuote = relation?.CardWords ?? "";
        // The firm comes from this client's row in _all, matched by Id; with no row the firm is
        // null and FirmOrCompany falls back to the company, or to nothing for a retired client.
        CardRole = CardRoleLine(profile.Role, _all.FirstOrDefault(r => r.Id == client.Id)?.Summary.Firm, client.Company, profile.Industry);
        // A home code shorter than three characters gives no place, and the same EarthPlace
        // instance is kept in both _clientPlace and EarthPlace.
        _clientPlace = EarthPlace = client.HomeIcao.Length >= 3 ? new EarthPlace(client.HomeIcao, "", false) : null;

        // Only a card that has been given, or is due to a loyal client still flying, is shown.
        SelectedCard = relation is null || relation.CardCollectedUtc is null && (relation.Loyalty < _reputation.LoyalAt || relation.IsDormant)
            ? null
            : CardOf(client.Id, client.Company, client.Name, profile.Role, profile.Industry,
                client.HomeIcao, client.Group, relation.Loyalty, relation.IsDormant);
        // The count rounds with the "0" format. For example, with LoyalAt at 60 and loyalty 42.4,
        // the gap of 17.6 reads "18 more".
        NoCardNote = relation is null
            ? $"Not flown with you yet. Fly them well: at loyalty {_reputation.LoyalAt:0} they give you their card."
            : relation.IsDormant
                ? "They won't fly with you again."
                : $"Loyalty {relation.Loyalty:0}: {_reputation.LoyalAt - relation.Loyalty:0} more and they give you their card.";
        CardWordsNote = relation?.CardCollectedUtc is { } given
            ? $"On the back of their business card · received {given.ToString("d MMM yyyy", Formats.Usd)}"
            : "";

        // The record's with expression copies the group chip without its icon, so the chip Tones
        // returns is left unchanged.
        HeaderChips.Add(Tones.ClientGroup(client.Group) with { Icon = "" });
        // Dormancy is checked first, so a dormant client above LoyalAt gets only the "Won't fly
        // with you" chip, never "Loyal client".
        if (relation?.IsDormant == true)
        {
            HeaderChips.Add(new Data.Views.Chip("Won't fly with you", "Bad"));
        }
        else if (relation is not null && relation.Loyalty >= _reputation.LoyalAt)
        {
            HeaderChips.Add(new Data.Views.Chip("Loyal client", "Good"));
        }

        // Exactly one of these two chips is always added, since it depends only on card.Booked.
        HeaderChips.Add(card.Booked
            ? new Data.Views.Chip("Booked with you", "Info")
            : new Data.Views.Chip("Not booked yet", "Muted"));
        // The first-call chip shows only for a client who is not dormant and only while
        // FirstCallUntilUtc is still later than AppClock.UtcNow.
        if (relation is not null && !relation.IsDormant && relation.FirstCallUntilUtc is { } first && first > AppClock.UtcNow)
        {
            HeaderChips.Add(new Data.Views.Chip($"Calls you first until {first.ToString("d MMM", Formats.Usd)}", "Good",
                ToolTip: "They came with an operator you bought: the trips on their calendar are offered to you first, whatever their loyalty."));
        }

        // Discretion is shown as it is: a private client warns, any other value informs.
        if (card.Discretion is { Length: > 0 } discretion)
        {
            // The match is exact and case-sensitive, so only the text "Private" warns; every other
            // non-empty value gets the Info tone.
            HeaderChips.Add(discretion == "Private"
                ? new Data.Views.Chip(discretion, "Warn", ToolTip: "They value their privacy: a flight of theirs you share costs loyalty.")
                : new Data.Views.Chip(discretion, "Info", ToolTip: "They like attention: a flight of theirs you share earns loyalty, and a notable trip may be in the news."));
        }

        // With no relation, the value is "—" and no "/ 100" suffix is added. Otherwise the
        // sub-line picks dormant, loyal (a DirectBookingChance of 0.35 shows as 35 percent under
        // P0) or the threshold to reach, in that order.
        Stats.Add(new Stat("Loyalty", relation is null ? "—" : $"{relation.Loyalty:0}",
            relation is null
                ? "Not flown with you yet"
                : relation.IsDormant
                    ? "Won't fly with you again"
                    : relation.Loyalty >= _reputation.LoyalAt
                        ? $"Offers you {ReputationRules.DirectBookingChance(relation.Loyalty, _reputation):P0} of their trips"
                        : $"At {_reputation.LoyalAt:0} they book you directly",
            relation is { IsDormant: false } && relation.Loyalty >= _reputation.LoyalAt, relation?.IsDormant == true,
            relation?.Loyalty, _reputation.LoyalAt, $"card at {_reputation.LoyalAt:0}",
            relation is null ? "" : "/ 100"));
        // Only Scheduled and Confirmed trips count as booked ahead; trips with any other status
        // are left out.
        int upcoming = card.Trips.Count(t => t.Status is TripStatus.Booked);
        // A run of bad trips outranks the upcoming count in the sub-line, but only for a client
        // who is not dormant. The last flag still marks the run when they are dormant.
        Stats.Add(new Stat("Trips with you", $"{relation?.TripsFlown ?? 0}",
            relation is { BadTripsInARow: > 0 } && relation.IsDormant == false ? $"{relation.BadTripsInARow} bad in a row" : upcoming > 0 ? $"and {upcoming} booked ahead" : "",
            false, relation is { BadTripsInARow: > 0 }));
        // LastTripUtc belongs to the client and not to the relation, so the sub-line says "with
        // anyone".
        Stats.Add(new Stat("Last flew", client.LastTripUtc is { } last ? last.ToString("d MMM", Formats.Usd) : "—", client.LastTripUtc is null ? "" : "with anyone"));

        // There are three states: not booked, booked but interests not yet checked, and known.
        // Only the last one shows real interest chips.
        if (!card.Booked)
        {
            InterestChips.Add(new Data.Views.Chip("Unknown", "Muted", "IconHelpCircleOutline"));
            InterestsNote = "Book a trip with them to learn what they love.";
        }
        else if (!profile.InterestsChecked)
        {
            InterestChips.Add(new Data.Views.Chip("Not known yet", "Muted", "IconHelpCircleOutline"));
            InterestsNote = "You'll know them once they next travel.";
        }
        else
        {
            // The shown list can come back empty, and that case gets its own note below.
            IReadOnlyList<string> shown = ClientInterests.Followed(profile, ClientText.LeisureInterestsOn());
            foreach (string word in shown)
            {
                InterestChips.Add(Tones.Interest(word));
            }

            InterestsNote = shown.Count == 0 ? "Nothing in particular beyond their work." : "";
        }

        // The home line is added in every case, even before a trip is booked.
        KnownLines.Add(new KnownLine("Home", $"Lives near {client.HomeIcao}", false, "", false, "", null));
        // The city line needs a non-empty RegionId, a current AppLinks and a matching region; its
        // last field carries the "region:" key for that region.
        if (client.RegionId is { Length: > 0 } home && AppLinks.Current?.Regions.GetValueOrDefault(home) is { } region)
        {
            KnownLines.Add(new KnownLine("City", region.Name, false, "", false, "", $"region:{home}"));
        }

        if (profile.BooksForGroup)
        {
            KnownLines.Add(new KnownLine("Books", "For their group, not aboard themselves", false, "", false, "", null));
        }
        foreach (string team in profile.Teams)
        {
            // Only the text after the first colon is kept. With no colon, IndexOf returns -1, so
            // the slice starts at 0 and keeps the whole string; "league:Giants" reads "The
            // Giants".
            KnownLines.Add(new KnownLine("Follows", $"The {team[(team.IndexOf(':') + 1)..]}", false, "Sports", false, "", null));
        }

        // Everything else known of them only once a trip is booked with them.
        if (card.Booked)
        {
            if (profile.HqIcao is { } hq) KnownLines.Add(new KnownLine("Company", $"Headquarters near {hq}", false, "", false, "", null));
            if (profile.MeetingIcaos.Count > 0) KnownLines.Add(new KnownLine("Meets in", string.Join(", ", profile.MeetingIcaos), true, "", false, "", null));
            foreach (SeasonalHome home2 in profile.SecondHomes)
            {
                // A second home with no months reads just "Near X"; otherwise Months adds either a
                // run or a list.
                KnownLines.Add(new KnownLine("Second home", home2.Months.Count == 0 ? $"Near {home2.Icao}" : $"Near {home2.Icao}, {Months(home2.Months)}", false, "", false, "", null));
            }

            if (profile.HolidayIcaos.Count > 0) KnownLines.Add(new KnownLine("Holidays", string.Join(", ", profile.HolidayIcaos), true, "", false, "", null));
            if (card.WealthBand is { Length: > 0 } wealth) KnownLines.Add(new KnownLine("Means", wealth, false, "", false, "", null));
            // A null Styles, Now or Abroad is treated as empty, so its lines are simply left out.
            foreach (StyleFact fact in card.Styles ?? Array.Empty<StyleFact>())
            {
                KnownLines.Add(new KnownLine("Decides", fact.Words, false, "", false, fact.How, null));
            }

            foreach (string now in card.Now ?? Array.Empty<string>())
            {
                KnownLines.Add(new KnownLine("Right now", now, false, "", false, "", null));
            }

            foreach (string away in card.Abroad ?? Array.Empty<string>())
            {
                KnownLines.Add(new KnownLine("Abroad", away, false, "", false, "", null));
            }

            // Spend shows only when it is above zero, so a relation with nothing spent adds no
            // line.
            if (relation is not null && relation.LifetimeSpend > 0)
            {
                KnownLines.Add(new KnownLine("Spent with you", Usd.Text(relation.LifetimeSpend), false, "", false, "", null));
            }

            // Equal party bounds collapse to one number, giving "parties of 4", while 2 and 6 give
            // "parties of 2 to 6".
            KnownLines.Add(new KnownLine("Flies", $"About {client.TripsPerYear:0} trips a year, in {ClassProfiles.WithArticle(client.PreferredClass)} or larger, " +
                (profile.PartyMin == profile.PartyMax ? $"parties of {profile.PartyMin}" : $"parties of {profile.PartyMin} to {profile.PartyMax}"), false, "", false, "", null));
        }
        else
        {
            // These placeholder rows stand in for the lines above until a booking; the true flag
            // marks them as hidden.
            foreach (string hidden in new[] { "Headquarters", "Meets in", "Homes", "Flies", "Ties" })
            {
                KnownLines.Add(new KnownLine(hidden, "Unknown until you book them", false, "", true, "", null));
            }
        }

        // A null _loyaltyByTrip becomes an empty map, so every trip row then has no loyalty chip.
        IReadOnlyDictionary<Guid, (double Loyalty, double Standing)> notes =
            _loyaltyByTrip ?? new Dictionary<Guid, (double Loyalty, double Standing)>();
        foreach (ClientTripLine trip in card.Trips)
        {
            string? eventName = trip.EventName;
            // A trip with an outcome shows that outcome's chip. Otherwise its status shows, using
            // Info for Scheduled or Confirmed and Muted for the rest; Words spaces out the enum
            // name.
            Trips.Add(new ClientTripRow(trip.DepartsUtc.ToString("ddd dd MMM yyyy", Formats.Usd), trip.Route, Usd.Text(trip.Price),
                trip.Outcome != TripOutcome.None ? new Data.Views.Chip(Words(trip.Outcome.ToString()), Tones.Outcome(trip.Outcome)) : new Data.Views.Chip(Words(trip.Status.ToString()),
                    trip.Status is TripStatus.Booked ? "Info" : "Muted"), eventName is not null ? new Data.Views.Chip(eventName, "Event") : null,
                    notes.TryGetValue(trip.TripId, out (double Loyalty, double Standing) note) ? LoyaltyChip(note.Loyalty, note.Standing) : null));
        }

        // Open jobs show the window start in UTC with a "Z" and the party size. A job offered
        // directly shows "Offered to you"; any other job shows its job-type chip with the icon
        // cleared.
        foreach (Trip open in card.OpenJobs)
        {
            OpenJobs.Add(new ClientTripRow(
                $"{open.DepartureWindowStartUtc.ToString("ddd dd MMM HH:mm", Formats.Usd)}Z  ·  {open.Pax} pax",
                Itinerary.Route(open, " → "), Usd.Text(open.Price),
                open.DirectToPlayer ? new Data.Views.Chip("Offered to you", "Direct") : Tones.JobType(open.Type) is var chip ? chip with { Icon = "" } : null,
                open.EventName is { } eventName ? new Data.Views.Chip(eventName, "Event") : null, null));
        }
    }

    /// <summary>The memory's rows as they are laid on the page.</summary>
    internal static IReadOnlyList<KnownLine> MemoryRows(ClientMemory? memory)
    {
        // A null memory gives no rows rather than failing.
        if (memory is null)
        {
            return Array.Empty<KnownLine>();
        }

        // Rows keep a fixed order: asks first, then the last-time remark, then lasting remarks.
        // Regular asks read as "The usual", and any other ask reads as the subject followed by ",
        // again".
        var rows = memory.Asks.Select(a => a.Kind == MemoryAskKind.Usual
            ? new KnownLine("The usual", Capital(a.Subject), false, "", false, "", null)
            : new KnownLine("Asks for", a.Subject + ", again", false, "", false, "", null)).ToList();
        if (memory.LastTime is { } last)
        {
            // The last-time remark is the only memory row with the Warn tone.
            rows.Add(new KnownLine("Last time", "“" + last + "”", false, "Warn", false, "", null));
        }

        foreach (string remark in memory.Lasting ?? Array.Empty<string>())
        {
            rows.Add(new KnownLine("Remembers", "“" + remark + "”", false, "", false, "", null));
        }

        return rows;
    }

    /// <summary>The client's ties, shown only once a trip with the client is booked.</summary>
    private void Ties(ClientCard card)
    {
        // Ties stay hidden until a booking, which matches the "Ties" placeholder that Fill shows
        // for a client not yet booked.
        if (!card.Booked)
        {
            return;
        }

        foreach (ClientTie tie in card.Ties ?? Array.Empty<ClientTie>())
        {
            TieLines.Add(new TieLine(Capital(tie.Role) + " " + tie.Name, tie.City + ", near " + tie.AirportIcao));
        }
    }

    /// <summary>A client's months for flying: a run from its first month, or the months listed.</summary>
    private static string Months(IReadOnlyCollection<int> months)
    {
        static string Name(int m) => System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(m);
        // Duplicates are removed first, and twelve or more distinct months read "all year". An
        // empty collection falls through and returns an empty string.
        var set = months.Distinct().ToList();
        if (set.Count >= 12) { return "all year"; }
        if (set.Count == 1) { return "in " + Name(set[0]); }
        // A run starts at a month whose previous month, with December before January, is not in
        // the set. For {11, 12, 1, 2} only 11 starts a run, and the end is (11 + 4 - 2) % 12 + 1 =
        // 2, giving "November to February". For {1, 2, 6} there are two starts, so the months are
        // listed in their given order.
        var runs = set.Where(m => !set.Contains(m == 1 ? 12 : m - 1)).ToList();
        return runs.Count == 1
            ? Name(runs[0]) + " to " + Name((runs[0] + set.Count - 2) % 12 + 1)
            : string.Join(", ", set.Select(Name));
    }

    /// <summary>A client's business card.</summary>
    private static BusinessCard CardOf(Guid id, string? company, string name, string role, string? industry,
        string home, ClientGroup group, double loyalty, bool dormant) => new(id,
            CardDesigns.For(id, company, name), name, role.Length == 0 ? Group(group) : RoleLine(role, industry), home, Tones.ClientGroup(group),
            dormant ? new Data.Views.Chip("Won't fly with you", "Bad", "IconClose") : new Data.Views.Chip($"Loyal · {loyalty:0}", "Good", "IconHeart"),
            "", "", null);

    /// <summary>"Procurement manager, Manufacturing": the industry beside the role it names, so two clients of a role tell apart.</summary>
    private static string RoleLine(string role, string? industry) => role.Length == 0 ? "" : industry is { Length: > 0 } and not "Retired" ? $"{role}, {industry}" : role;

    /// <summary>What stands in a client's place: its role, then the firm or company they are with.</summary>
    public static string CardRoleLine(string role, string? firm, string? company, string? industry) =>
        string.Join(", ", new[] { role, FirmOrCompany(firm, company, industry) }.Where(s => s.Length > 0));

    /// <summary>The firm that stands in a client's place, else their company; a retired client has neither.</summary>
    public static string FirmOrCompany(string? firm, string? company, string? industry) =>
        (firm is { Length: > 0 } ? firm : industry is "Retired" ? "" : company) ?? "";

    private static string Initials(string name)
    {
        // Words that start with a non-letter or end with a period are dropped, so "Dr. Anna van
        // Berg" keeps Anna, van and Berg and returns "AB". A single word gives one letter and no
        // words give an empty string.
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => char.IsLetter(w[0]) && !w.EndsWith('.')).ToList();
        return words.Count == 0 ? "" : words.Count == 1 ? $"{char.ToUpperInvariant(words[0][0])}" : $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[^1][0])}";
    }

    /// <summary>
    /// Only the first character is upper-cased; the rest of the string is left unchanged.
    /// </summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>"EconomyIndustry" → "Economy industry".</summary>
    private static string Words(string s)
    {
        // Every upper-case letter after the first starts a new lower-case word, and the first
        // character is upper-cased, so "NoShow" becomes "No show".
        var sb = new StringBuilder(s.Length + 4);
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0 && char.IsUpper(s[i])) { sb.Append(' ').Append(char.ToLowerInvariant(s[i])); }
            else { sb.Append(i == 0 ? char.ToUpperInvariant(s[i]) : s[i]); }
        }

        return sb.ToString();
    }

    /// <summary>Accent- and case-insensitive: "Zurich" finds "Zürich", "nestle" finds "Nestlé".</summary>
    private static string Key(string? s)
    {
        // FormD splits accented letters into a base letter plus combining marks, and the marks are
        // then dropped. "Zürich" becomes "zurich", and a null input gives an empty string.
        var sb = new StringBuilder(s?.Length ?? 0);
        string normal = (s ?? "").Normalize(System.Text.NormalizationForm.FormD);
        for (int i = 0; i < normal.Length; i++)
        {
            char ch = normal[i];
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
        }

        return sb.ToString();
    }

    private void Filter()
    {
        // The search is keyed the same way, and every word must appear somewhere in a row's
        // SearchKey. An empty search has no words, so All matches every row.
        string[] words = Key(Search).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var shown = _all.Where(r => words.All(r.SearchKey.Contains)).Where(r =>
        {
            (HashSet<Guid> Ids, string Name)? picked = _picked;
            // Fixed names filter by group or standing. Any other Who passes every row unless it
            // equals the name stored in _picked, in which case only that set's ids pass.
            return Who switch
            {
                "VIP" => r.Summary.Group == ClientGroup.Vip,
                "Corporate" => r.Summary.Group == ClientGroup.Corporate,
                "Medical" => r.Summary.Group == ClientGroup.Medical,
                "Sports" => r.Summary.Group == ClientGroup.Sports,
                "Loyal" => !r.IsLost && r.StandingTone == "Good",
                "Lapsed" => !r.IsLost && r.Standing.StartsWith("Lapsed", StringComparison.Ordinal),
                "Won't fly with you" => r.IsLost,
                _ => picked is not { } p || Who != p.Name || p.Ids.Contains(r.Id),
            };
        }).ToList();

        // The same Rows instance is emptied and refilled rather than replaced.
        Rows.Clear(); foreach (ClientListRow row in shown) { Rows.Add(row); }
        // If 12 of 40 rows match, this reads "12 of 40 on file"; a full match drops the "of", and
        // an empty file shows nothing.
        HeaderCount = _all.Count == 0 ? "" : shown.Count == _all.Count ? $"{_all.Count} on file" : $"{shown.Count} of {_all.Count} on file";
        ListCount = _all.Count == 0 ? "" : $"{shown.Count} OF {_all.Count}";
        // A non-empty Message suppresses the empty state. Otherwise one of two texts tells no
        // clients apart from no matches.
        EmptyView = Message.Length > 0 ? null
            : _all.Count == 0
            ? new EmptyState("IconAccountGroup", "No clients yet: the ones you book and fly are listed here. A client's name on the board opens what you know of them.")
            : shown.Count == 0 ? new EmptyState("IconAccountGroup", "No client matches that search.") : null;
    }

    public bool IsFirms => View == FirmsView;
    public bool IsFirm => View == FirmView;
    /// <summary>
    /// IsFirmsTab is true for both the firm list and a single firm, while IsFirms and IsFirm each
    /// match one view.
    /// </summary>
    public bool IsFirmsTab => View is FirmsView or FirmView;
    public ObservableCollection<FirmRow> Firms { get; } = new();
    public ObservableCollection<CardGroup> CardGroups { get; } = new();

    /// <summary>The firms the player has books with (IClientService.FirmsAsync).</summary>
    private async Task LoadFirmsAsync(int load)
    {
        IReadOnlyList<FirmSummary> summaries;
        try
        {
            // After the await, Superseded(load) lets a newer load win; this one then returns
            // without touching Firms or View.
            summaries = await _clients.FirmsAsync();
            if (Superseded(load))
            {
                return;
            }

            Firms.Clear();
            HasFirms = summaries.Count > 0;
            // With no firms, a page left on a firm view falls back to "Clients".
            if (!HasFirms && View is FirmsView or FirmView)
            {
                View = "Clients";
            }
        }
        catch (Exception ex)
        {
            // A failed read is logged at debug level and handled as no firms, except that
            // FirmsEmptyView is cleared so no empty message appears.
            _logger.LogDebug(ex, "Reading the firms failed");
            if (Superseded(load))
            {
                return;
            }

            Firms.Clear();
            HasFirms = false;
            FirmsEmptyView = null;
            if (View is FirmsView or FirmView)
            {
                View = "Clients";
            }

            return;
        }

        // Firms was cleared inside the try, so the rows are added to an empty list here.
        foreach (FirmSummary summary in summaries)
        {
            Firms.Add(Row(summary));
        }

        // The count pluralises: one firm reads "1 firm" and three read "3 firms", while none
        // leaves it empty.
        FirmsCount = Firms.Count == 0 ? "" : $"{Firms.Count} firm{(Firms.Count == 1 ? "" : "s")}";
        FirmsEmptyView = Firms.Count == 0
            ? new EmptyState("IconAccountGroup", "No firms yet: a booked client brings their firm here. A second of its people flown makes it an account.")
            : null;
    }

    /// <summary>A firm as its row of the list: its chips, status, people flown and standing.</summary>
    internal static FirmRow Row(FirmSummary f)
    {
        // Chips are added in a fixed order: preferred, at risk, account, health, talks, closed,
        // multinational.
        var chips = new List<Data.Views.Chip>();
        if (f.Preferred)
        {
            chips.Add(new Data.Views.Chip("Preferred", "Good", "IconHeart", "It names you its preferred operator"));
        }

        if (f.AtRisk)
        {
            // With no Risk text, the tooltip falls back to the takeover wording.
            chips.Add(new Data.Views.Chip("At risk", "Warn", ToolTip: f.Risk ?? "Taken over: its account with you is at risk"));
        }

        // An open account that is also preferred shows only the Preferred chip, not Account as
        // well.
        if (f.Open && !f.Preferred)
        {
            chips.Add(new Data.Views.Chip("Account", "Info"));
        }

        if (HealthChip(f.Health) is { } health)
        {
            chips.Add(health);
        }

        if (f.Talks is { Length: > 0 } talks)
        {
            chips.Add(new Data.Views.Chip("In talks", "Info", ToolTip: talks));
        }

        if (f.ClosedUtc is { } closed)
        {
            chips.Add(new Data.Views.Chip("Closed", "Muted", ToolTip: FirmLife.ClosedWords(closed)));
        }

        if (f.Multinational)
        {
            chips.Add(new Data.Views.Chip("Multinational", "Info", ToolTip: "Offices in several regions: each its own account, its people flying between them"));
        }

        // The status reads, for example, "Bank · head office EGLL · part of X"; the group part is
        // left out when GroupName is empty.
        string status = $"{Capital(f.Kind)} · {(f.BranchOffice ? "office" : "head office")} {f.HqIcao}"
            + (f.GroupName is { Length: > 0 } group ? " · part of " + group : "");
        // When every traveller has flown, only one count is shown. Three of five reads "3 of 5
        // people flown with you".
        string held = f.Travellers == f.TravellersFlown
            ? $"{f.TravellersFlown} of its people flown with you"
            : $"{f.TravellersFlown} of {f.Travellers} people flown with you";
        // Closed outranks every other state, then preferred, at risk and open; anything left is
        // Muted.
        string tone = f.ClosedUtc is not null ? "Muted" : f.Preferred ? "Good" : f.AtRisk ? "Warn" : f.Open ? "Info" : "Muted";
        // Standing is shown rounded in invariant culture, while the bar value is clamped, so a
        // standing of 104.6 reads "105" with a bar value of 100.
        return new FirmRow(f.Id, f.Name, status, held, f.Standing.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            Math.Clamp(f.Standing, 0, 100), tone, f.NextMark,
            chips, f.AtRisk ? f.Risk ?? "" : "", MarkOf(f));
    }

    /// <summary>A firm's health where it has one worth naming: struggling warns, growing reads good, anything else leaves the chip out.</summary>
    internal static Data.Views.Chip? HealthChip(string health) => health switch
    {
        "Struggling" => new Data.Views.Chip("Struggling", "Warn", ToolTip: "Its people are spending less"),
        "Growing" => new Data.Views.Chip("Growing", "Good", ToolTip: "Its people are spending more"),
        _ => null,
    };

    /// <summary>A firm's card print.</summary>
    internal static FirmMark MarkOf(FirmSummary f) => new(CardDesigns.ForPrint(f.Print, f.Id, f.Name, f.Name));
}
