/*
 * Works out a client firm's standing from its travellers' loyalties. From rolls keyed to the
 * firm's id and a salt, it decides the firm's colleague introductions, preferred-operator moves,
 * meeting seats and times, and its monthly office openings and takeover. Draw is the part that
 * changes the firm: it reads Firm.DrawnUtc and walks the months MonthsDue reports. It then updates
 * the firm's offices and takeover fields and returns FirmChange records carrying the news lines
 * built at the end. The invariant culture declared here is also used by the account half of the
 * class.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Core.Clients;

/// <summary>
/// M33 · the Companies: the client as an organisation, through the travellers already in the conversation.
/// A firm's people fly with you; their loyalties make the firm's standing, which opens an account, brings
/// colleagues, a shuttle and the preferred-operator naming. Each month the firm's seeded dice may open an
/// office or bring a takeover. The firm carries the month it was last read, so a gap is filled once.
/// </summary>
public static partial class Firms
{
    // input keyed by the firm's OWN salt, so no two systems read one stream.
    static Random Roll(Guid id, string salt) => LivesRoll.Mixed(id, "firm:" + salt);

    /// <summary>
    /// Both helpers prefix the salt with "firm:". Roll goes through LivesRoll.Mixed and serves the
    /// chance rolls; Identity goes through LivesRoll.Of and serves the firm's fixed traits such as
    /// its traveller band, meeting days and assistant name.
    /// </summary>
    static Random Identity(Guid id, string salt) => LivesRoll.Of(id, "firm:" + salt);

    /// <summary>The firm's standing with you: the strongest loyalty plus a little for each other loyal one, capped.</summary>
    public static double Standing(IReadOnlyCollection<double> loyalties, AccountsOptions o)
    {
        // No loyalties gives standing 0, which also keeps Max from throwing on an empty
        // collection.
        if (loyalties.Count == 0) return 0;
        var best = loyalties.Max();
        // Counts the loyal travellers other than the best one. With loyalties 70, 50 and 40,
        // LoyalAt 45 and PointsPerOtherLoyal 5, two are loyal and one of them is the best, so
        // others is 1 and standing is 75.
        var others = loyalties.Count(l => l >= o.LoyalAt) - (best >= o.LoyalAt ? 1 : 0);
        // The result is capped at 100 and never falls below the best loyalty.
        return Math.Min(100.0, best + Math.Max(0, others) * o.PointsPerOtherLoyal);
    }

    /// <summary>Whether the firm has an account with you: at least a handful of its people flown with you.</summary>
    public static bool IsOpen(int travellersFlown, AccountsOptions o) => travellersFlown >= Math.Max(1, o.OpensAtTravellers);

    /// <summary>How many of the firm's people may fly with you, in its band, chosen once from its id.</summary>
    public static int MaxTravellersOf(Guid firmId, AccountsOptions o)
    {
        // MaxTravellersRange is an inclusive pair, hence the +1 on Random.Next's exclusive upper
        // bound: a range of 3 and 6 gives 3, 4, 5 or 6.
        var r = o.MaxTravellersRange;
        return Identity(firmId, "max").Next(r[0], r[1] + 1);
    }

    /// <summary>
    /// Does this traveller bring you one of the firm's colleagues for the next trip: the firm is loyal enough,
    /// has room, is not cooling down, and the dice come up. The roll is salted to the firm and the trip.
    /// </summary>
    public static bool Introduces(Firm firm, int travellersNow, double standing, Guid tripId, DateTime nowUtc, AccountsOptions o, double factor = 1.0)
    {
        // A disabled feature, standing below IntroduceFrom or a firm already at MaxTravellers
        // returns false before any roll is spent.
        if (!o.Enabled || standing < o.IntroduceFrom || travellersNow >= firm.MaxTravellers) return false;
        if (firm.LastIntroducedUtc is { } lastIntro && (nowUtc - lastIntro).TotalDays < o.IntroduceCooldownDays) return false;
        // The roll is salted with the trip id. The factor scales the percent and is floored at
        // zero: with IntroduceChancePercent 20 and factor 1.5 the roll must land below 30, and a
        // negative factor never passes.
        return Roll(firm.Id, $"intro:{tripId:N}").NextDouble() * 100 < o.IntroduceChancePercent * Math.Max(0.0, factor);
    }

    /// <summary>
    /// Does this firm name the company as its preferred operator now. `holderClosed` treats the current
    /// holder as gone, so the firm may name one again.
    /// </summary>
    public static PreferredMove Preferred(Firm firm, Guid companyId, double standing, AccountsOptions o, bool holderClosed = false)
    {
        if (!o.Enabled) return PreferredMove.None;
        // holderClosed drops the current holder, so the firm is judged as if it had named no one.
        Guid? holder = holderClosed ? null : firm.PreferredCompanyId;
        // With PreferredLostBelow under PreferredFrom, a standing between the two keeps an
        // existing naming but cannot win a new one.
        if (holder == companyId)
            return standing < o.PreferredLostBelow ? PreferredMove.Lost : PreferredMove.None;
        if (holder != null) return PreferredMove.None;
        return standing >= o.PreferredFrom ? PreferredMove.Named : PreferredMove.None;
    }

    /// <summary>Whether the preferred operator is asked first for THIS job: a roll per firm and job.</summary>
    public static bool PreferredFirst(Guid firmId, Guid jobId, AccountsOptions o)
        => o.Enabled && Roll(firmId, $"first:{jobId:N}").NextDouble() * 100 < o.PreferredFirstPercent;

    /// <summary>The key a firm's board meeting lays under: one a month.</summary>
    public static string BoardKey(Guid firmId, DateTime monthStart) => FormattableString.Invariant($"firm:{firmId:N}:board:{monthStart:yyyy-MM}");

    /// <summary>The key a firm's OFFSITE lays under, one a year.</summary>
    public static string OffsiteKey(Guid firmId, int year) => $"firm:{firmId:N}:offsite:{year}";

    /// <summary>The moment of a firm's board meeting in the month: an afternoon some days into the month, the firm's own.</summary>
    public static DateTime BoardStart(Guid firmId, DateTime monthStart)
        => new DateTime(monthStart.Year, monthStart.Month, 1, 13, 0, 0, DateTimeKind.Utc).AddDays(4 + Identity(firmId, FormattableString.Invariant($"boardday:{monthStart:yyyy-MM}")).Next(0, 20));

    /// <summary>A firm's offsite for its year, when it lays one: a morning, the firm's own.</summary>
    public static DateTime? OffsiteStart(Guid firmId, int year, AccountsOptions o)
    {
        if (o.OffsitePerYear <= 0) return null;
        // One stream salted by year gives month 1 to 12, then day 8 to 20, at 09:00 UTC, so the
        // date is valid in every month. Any positive OffsitePerYear yields this single date.
        var r = Identity(firmId, $"offsite:{year}");
        // any month, an inner day of it.
        return new DateTime(year, r.Next(1, 13), r.Next(8, 21), 9, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Who of the firm's people takes the seats at its one meeting (the board, or the offsite): up to the
    /// firm's band, chosen for this meeting alone (another meeting, another ordering), deterministically.
    /// </summary>
    public static IReadOnlyList<Guid> Aboard(Guid firmId, string key, IReadOnlyList<Guid> travellers, AccountsOptions o)
    {
        if (travellers.Count < 2) return Array.Empty<Guid>();
        // for THIS meeting alone, drawn from the firm's own context.
        var r = Identity(firmId, "aboard:" + key);
        var band = o.BoardRange;
        // BoardRange is an inclusive pair, and the seat count never exceeds the travellers given:
        // a draw of 5 with three travellers seats all three.
        var n = Math.Min(travellers.Count, r.Next(band[0], band[1] + 1));
        // Each traveller's sort value comes from its own id and the meeting key, and the lowest n
        // are taken. The result is then re-sorted by id, so the list's order does not reveal the
        // draw.
        return travellers.OrderBy(id => Identity(id, "aboard:" + key).Next()).Take(n).OrderBy(id => id).ToList();
    }

    /// <summary>The month-starts a firm's macro reads are still owed, from the last read up to now, capped so a long absence is not replayed in full.</summary>
    public static IReadOnlyList<DateTime> MonthsDue(Firm f, DateTime nowUtc, AccountsOptions o)
    {
        if (f.DrawnUtc is not { } last) return Array.Empty<DateTime>();
        var thisMonth = ClientLifeEvents.MonthStart(nowUtc);
        var from = ClientLifeEvents.MonthStart(last).AddMonths(1);
        // cap is the earliest month still replayed. With MaxCatchUpMonths 3, a last read in
        // January and now in June, from is February and cap is April, so April, May and June are
        // returned. A value of 0 or less counts as 1.
        var cap = thisMonth.AddMonths(-(Math.Max(1, o.MaxCatchUpMonths) - 1));
        if (from < cap) from = cap;
        var months = new List<DateTime>();
        // When the last read is already this month, from is next month and the list is empty,
        // which is what keeps a month from being drawn twice.
        for (var m = from; m <= thisMonth; m = m.AddMonths(1)) months.Add(m);
        return months;
    }

    /// <summary>
    /// The firm's months of macro: for each month owed, its seeded dice decide an office and a takeover, on a
    /// day of that month. A month is read once, however many trips ask. `x.OfficeFactor` scales the office
    /// chance; under `x.OfficeAsProject` an office is announced as opening and not yet added to the firm.
    /// </summary>
    public static List<FirmChange> Draw(Firm f, DateTime nowUtc, FirmInputs x, AccountsOptions o)
    {
        var changes = new List<FirmChange>();
        if (!o.Enabled) return changes;
        // The first sight of a firm only records the current month as read, so nothing is drawn
        // for that month or any before it.
        if (f.DrawnUtc is not { } read) { f.DrawnUtc = ClientLifeEvents.MonthStart(nowUtc); return changes; }

        foreach (var month in MonthsDue(f, nowUtc, o))
        {
            // Each month's stream is consumed in a fixed order: the day, the office chance, then
            // the takeover chance, and inserting a draw shifts the later ones. PickOffice gets its
            // own salted roll so it cannot shift this stream. The HQ, an existing office, an
            // office already in hand and, under project phasing, a second office in one call are
            // refused.
            var r = Roll(f.Id, FormattableString.Invariant($"draw:{month:yyyy-MM}"));
            // Next(0, 27) adds 0 to 26 days, so the event falls on day 1 to 27 of the month, ten
            // hours after the month start.
            var when = month.AddDays(r.Next(0, 27)).AddHours(10.0);

            // an office at a place the firm does not already have.
            if (r.NextDouble() < ClientLifeEvents.MonthChance(o.OfficePercentPerYear) * Math.Max(0.0, x.OfficeFactor)
                && !x.OfficeInHand
                && x.PickOffice(Roll(f.Id, FormattableString.Invariant($"office:{month:yyyy-MM}"))) is { } place
                && !string.Equals(place.Icao, f.HqIcao, StringComparison.OrdinalIgnoreCase)
                && !f.OfficeList.Contains(place.Icao, StringComparer.OrdinalIgnoreCase)
                && !changes.Any(ch => ch.Kind == FirmChangeKind.Office && x.OfficeAsProject))
            {
                // under project phasing the office is still being built: the line says so and it is not added yet.
                if (!x.OfficeAsProject) f.Offices = f.Offices.Length == 0 ? place.Icao : f.Offices + "," + place.Icao;
                // The line says "opened" or "is opening" to match whether the office was just
                // added to Offices.
                changes.Add(new FirmChange(FirmChangeKind.Office, when,
                    x.OfficeAsProject ? OpeningLine(f.Name, place.City, place.Icao) : OfficeLine(f.Name, place.City, place.Icao), place.Icao, null, place.City));
            }

            // a takeover, once: the parent's name is drawn from the firm's own salt.
            if (f.TakeoverParent is null && r.NextDouble() < ClientLifeEvents.MonthChance(o.TakeoverPercentPerYear)
                && x.NameListTakeovers)
            {
                // Setting TakeoverParent makes the takeover branch skip every later month, so a
                // firm is taken over at most once.
                var parent = x.ParentName(Roll(f.Id, FormattableString.Invariant($"parent:{month:yyyy-MM}")));
                f.TakeoverParent = parent; f.TakeoverUtc = when;
                changes.Add(new FirmChange(FirmChangeKind.Takeover, when, TakeoverLine(f.Name, parent), null, parent, null));
            }
        }

        // DrawnUtc only ever moves forward.
        if (f.DrawnUtc is { } drawn && ClientLifeEvents.MonthStart(nowUtc) > ClientLifeEvents.MonthStart(drawn))
            f.DrawnUtc = ClientLifeEvents.MonthStart(nowUtc); // a month without a change still counts as read, so it is neither redrawn nor owed.
        return changes;
    }

    /// <summary>The assistant's name for the sheet: the household's where given, else rolled once.</summary>
    public static string AssistantName(Guid firmId, string? fromHousehold)
    {
        // A non-empty household name wins; null or empty falls through to the rolled name.
        if (fromHousehold is { Length: > 0 }) return fromHousehold;
        var r = Identity(firmId, "assistant");
        return AssistantFirst[r.Next(AssistantFirst.Length)] + " " + AssistantLast[r.Next(AssistantLast.Length)];
    }

    public static string OfficeLine(string firm, string place, string icao) => $"{firm} opened an office in {place} ({icao}).";
    public static string OpeningLine(string firm, string place, string icao) => $"{firm} is opening an office in {place} ({icao}).";
    public static string OfficeLapsedLine(string firm, string place) => $"{firm}'s office in {place} didn't go ahead.";
    public static string TakeoverLine(string firm, string parent) => $"{firm} was taken over by {parent}.";
    public static string ColleagueLine(string colleague, string introducer, string firm) => $"{colleague}, a colleague of {introducer}'s at {firm}";
    public static string PreferredLine(string firm) => $"{firm} now names you its preferred operator.";
    public static string PreferredLostLine(string firm) => $"{firm} no longer names you its preferred operator.";
    /// <summary>
    /// Formats with the invariant culture, so the count reads the same on any machine.
    /// </summary>
    public static string AccountLine(string firm, int travellers) => string.Create(Us, $"{firm} now flies {travellers} of its people with you.");

    static readonly CultureInfo Us = CultureInfo.InvariantCulture;
    static readonly string[] AssistantFirst = { "Mia", "Noah", "Priya", "Tomas", "Hana", "Leo", "Sofia", "Kofi", "Elena", "Rafael", "Ingrid", "Omar", "Chiara", "Daniel", "Yuki", "Amara" };
    static readonly string[] AssistantLast = { "Chen", "Okafor", "Lindqvist", "Moreau", "Santos", "Haddad", "Novak", "Whitaker", "Ibarra", "Sato", "Dubois", "Mensah", "Rossi", "Keller", "Bianchi", "Lang" };
}
