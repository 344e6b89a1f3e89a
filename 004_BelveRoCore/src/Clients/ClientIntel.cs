/*
 * Assembles a client's card as a list of label-and-sentence rows, built from the client record,
 * their trips and agenda dates, and optional firm, project and preference facts. Rows returns an
 * empty list when the card option is off or no trip is taken, accepted or booked. Otherwise it
 * adds rows in a fixed order, skipping any row whose facts are missing or whose option is off. The
 * helpers at the bottom shape the wording: Place marks a second home, Lower drops a leading
 * capital and Count spells small numbers.
 */
using System.Globalization;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>Their world card on a client's page: what the company holds about them, in plain words.</summary>
public static class ClientIntel
{
    /// <summary>
    /// Every date in the card text is formatted with the invariant culture, so month and day names
    /// read the same on any machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The rows of the page's "about this client" panel.</summary>
    public static IReadOnlyList<IntelRow> Rows(Client c, ClientRelation? relation, IReadOnlyList<IntelTrip> trips,
        IReadOnlyList<ClientAgendaEntry> dates, int? band, double? fadeGraceDays, ClientLivesOptions o, DateTime nowUtc,
        FirmFacts? firm = null, PreferenceLean? lean = null, ProjectFacts? project = null, ClientStylesOptions? styles = null)
    {
        var rows = new List<IntelRow>();
        if (!o.CardOn) return rows;
        if (!trips.Any(t => t.Status is TripStatus.Taken or TripStatus.Accepted or TripStatus.Booked))
            return rows; // Nothing on their books, nothing to say.

        string Day(DateTime t) => t.ToString("MMM d", Inv);

        // This is the trip named by the client's intent, used only while it is still accepted or
        // booked; without it, a Booked intent falls through to "Arranging a trip".
        var working = trips.FirstOrDefault(t => t.Id == c.IntentTripId && t.Status is TripStatus.Accepted or TripStatus.Booked);

        var now = c.Intent switch
        {
            ClientIntent.Booked when working is not null => $"Booked with you: {working.Route}, {working.DepartsUtc.ToString("dddd", Inv)}",
            ClientIntent.Booked or ClientIntent.Requested => "Arranging a trip",
            ClientIntent.Planning => dates.FirstOrDefault(d => c.IntentEntryId is { } ent && d.Id == ent) is { } d
                ? $"Planning {((d.Kind is AgendaKind.Event or AgendaKind.Family) ? d.Title : Lower(d.Title))}, {Day(d.StartUtc)}"
                : "Planning a trip",
            ClientIntent.Away when c.IntentPlaceIcao is { } place
                => $"Away at {Place(c, place)}, since {Day(c.IntentSinceUtc ?? nowUtc)}",
            _ => $"At home near {c.HomeIcao}",
        };
        rows.Add(new IntelRow("Now", now));

        // This takes the first date in list order that starts after now and within HorizonDays,
        // which is not necessarily the soonest one; a medical date leaves out its place.
        var coming = dates.FirstOrDefault(d => d.StartUtc > nowUtc && d.StartUtc <= nowUtc.AddDays(o.Card.HorizonDays));
        if (coming != null)
            rows.Add(new IntelRow("Coming up", $"{Day(coming.StartUtc)} · {coming.Title} · {(coming.Kind == AgendaKind.Medical ? "" : coming.PlaceIcao + " · ")}{ClientAgenda.Importance(coming.Importance)}"));
        if (project is not null && o.ProjectsOn)
            rows.Add(new IntelRow("Their project", ClientProjects.CardLine(project.Title, project.Flown, project.Dates)));

        // The family lives on their board.
        var completed = trips.Where(t => t.Status == TripStatus.Completed).ToList();
        if (o.HouseholdOn && c.Household is { } h)
        {
            // Family aboard is claimed only once a completed family or leisure trip carried at
            // least the household's usual party; otherwise a household with a partner or children
            // at home gets the vaguer "Travels with family".
            var family = completed.Any(t => t.Type is TripType.Leisure && t.Pax >= ClientHousehold.FamilyParty(h));
            var children = h.Children.Where(ClientHousehold.AtHome).Select(k => k.Name).ToList();
            if (family && (h.Partner is not null || children.Count > 0))
            {
                var parts = new List<string>();
                if (h.Partner is { } partner) parts.Add(partner + " (partner)");
                // One child reads "their child Ann", two read "their two children, Ann and Ben",
                // and four read "their 4 children, Ann, Ben, Cy and Di".
                if (children.Count > 0) parts.Add(children.Count == 1
                    ? "their child " + children[0]
                    : $"their {Count(children.Count)} children, {string.Join(", ", children.Slice(0, children.Count - 1))} and {children[^1]}");
                rows.Add(new IntelRow("Aboard", $"Usually {ClientHousehold.FamilyParty(h)} on family trips: with {string.Join(" and ", parts)}"));
            }
            else if (h.Partner is not null || children.Count > 0)
                rows.Add(new IntelRow("Aboard", "Travels with family"));

            // The client's own assistant is named only when the firm card names none, so "Books
            // through" never appears twice.
            if (h.Assistant is { } assistant && firm?.Assistant is null)
                rows.Add(new IntelRow("Books through", "Their assistant, " + assistant));
        }

        // Their firm's own card, when we know of one.
        if (firm is not null)
        {
            if (firm.Assistant is { } firmAssistant)
                rows.Add(new IntelRow("Books through", c.Company + "'s assistant, " + firmAssistant));
            // With one office this reads ", an office at X", with two ", offices at X and Y", and
            // with none it adds nothing; a group name is shown in preference to a takeover parent.
            var places = firm.Offices.Count == 0 ? "" : ", " + (firm.Offices.Count == 1 ? "an office" : "offices")
                + " at " + string.Join(" and ", firm.Offices);
            var group = firm.GroupName is { } g ? " · part of " + g
                : firm.TakeoverParent is { } parent ? " · taken over by " + parent : "";
            var health = FirmLife.HealthWord(firm.Health) is { } word ? " · " + word : "";
            rows.Add(new IntelRow("Their firm", $"{firm.Name}, head office {firm.HqIcao}{places}{group}{health}"));
            if (firm.TravellersFlown > 0)
                rows.Add(new IntelRow("Account",
                    $"{firm.Standing:0} with you · {firm.TravellersFlown} of its {firm.Travellers} people flown" +
                    (firm.Preferred ? " · names you its preferred operator" : "")));
        }

        if (o.PreferencesOn)
        {
            // This gathers every soft request made on any trip, split on "; ". A preference is
            // listed only if it exactly matches one of these requests.
            var asked = trips.SelectMany(t => t.SoftRequirements.Split("; ", StringSplitOptions.RemoveEmptyEntries)).ToHashSet();
            var known = ClientPreferences.Of(c, o.Preferences, lean).Where(p => asked.Contains(p.Request)).ToList();
            if (known.Count > 0)
                rows.Add(new IntelRow("They like", string.Join(" · ", known.Select(p => (p.Always ? "always" : "often") + " " + Lower(p.Request)))));
        }

        rows.Add(new IntelRow("Their class", "Books " + ClassProfiles.WithArticle(c.PreferredClass) + " or larger"));
        // Budget stays hidden until the client has flown BudgetAfterTrips trips. Band 4 or more
        // reads "Price is no object", 3 and 2 have their own lines, and anything lower reads
        // "Watches the price".
        if (band is { } b && (relation?.TripsFlown ?? 0) >= o.Card.BudgetAfterTrips)
            rows.Add(new IntelRow("Budget", b switch { >= 4 => "Price is no object", 3 => "Spends freely on what matters", 2 => "Pays for what matters", _ => "Watches the price" }));

        if (relation != null)
        {
            // Fading needs both a grace period and a last trip: with a grace of 90 days and a last
            // trip 100 days ago, the row ends ", fading".
            var faded = fadeGraceDays is { } grace && relation.LastTripUtc is { } last && (nowUtc - last).TotalDays > grace;
            rows.Add(new IntelRow("With you", $"{relation.TripsFlown} trip{(relation.TripsFlown == 1 ? "" : "s")}, {Economy.Usd.Text(relation.LifetimeSpend)} in all · loyalty {relation.Loyalty:0}{(faded ? ", fading" : "")}"));
        }

        // This takes the first upcoming date within PrepareWithinDays that is away from home. Its
        // preferences match by substring anywhere in a trip's requests, unlike the exact match
        // used for "They like".
        var backhaul = dates.FirstOrDefault(d => d.StartUtc > nowUtc && d.StartUtc <= nowUtc.AddDays(o.Card.PrepareWithinDays) && d.PlaceIcao != c.HomeIcao);
        if (backhaul != null)
        {
            var asks = o.PreferencesOn
                ? ClientPreferences.Of(c, o.Preferences, lean).Where(p => trips.Any(t => t.SoftRequirements.Contains(p.Request, StringComparison.Ordinal))).Select(p => Lower(p.Request)).ToList()
                : new List<string>();
            rows.Add(new IntelRow("Prepare", $"A trip to {(backhaul.Kind == AgendaKind.Medical ? "an appointment" : backhaul.PlaceIcao)} for {backhaul.Party}, {Day(backhaul.StartUtc)}{(asks.Count > 0 ? ": " + string.Join(", ", asks) : "")}"));
        }
        return rows;
    }

    private static string Place(Client c, string icao) =>
        c.Profile.SecondHomes.Any(h => h.Icao == icao) ? "their home at " + icao : icao;

    /// <summary>
    /// Only a leading capital followed by a lower-case letter is lowered, so "Champagne" becomes
    /// "champagne" while "VIP" and one-letter text stay as they are.
    /// </summary>
    private static string Lower(string s) => s.Length > 1 && char.IsUpper(s[0]) && !char.IsUpper(s[1])
        ? char.ToLowerInvariant(s[0]) + s[1..] : s;

    private static string Count(int n) => n switch { 2 => "two", 3 => "three", _ => n.ToString(Inv) };
}
