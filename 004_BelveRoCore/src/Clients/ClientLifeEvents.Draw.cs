/*
 * Draws monthly life events for charter clients and applies them to the client's profile,
 * household and mood. Draw is the entry point. MonthsDue lists the months owed since the client's
 * stamp, and MonthRoll seeds one generator per client and month. Each kind in Order is tested
 * against MonthChance, Apply changes the client, and StateFor starts the matching mood. Children,
 * drift fortune and Wedding follow in that order. Profile and Household are replaced with edited
 * copies rather than changed in place. The public helpers judge missed trips and trips home,
 * weight fresh misses and word the client's remarks.
 */
using System.Globalization;
using System.Text.Json;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Clients;

/// <summary>
/// Life happens between trips. Once a month each client may have a life event drawn for them:
/// a promotion that raises what they will pay; a second home; a move home; a new child, then
/// schools and universities; or retirement. Each month draws from a seed of the client and the
/// month, so drawing late does not change what is drawn. The caller decides whether an event is
/// worth news; this class changes the client's state.
/// </summary>
public static partial class ClientLifeEvents
{
    /// <summary>
    /// A yearly percentage as a monthly chance: twelve months of the chance compound to the stated
    /// yearly rate, so the monthly draw does not run hotter than the setting says.
    /// </summary>
    public static double MonthChance(double perYearPercent)
    {
        // Zero or negative rates never fire; without this the formula would give zero or a
        // negative chance anyway, but the early return keeps it exact.
        if (perYearPercent <= 0)
        {
            return 0;
        }

        // At 100 or more the formula would take a root of zero or of a negative number, so the
        // chance is pinned to one.
        if (perYearPercent >= 100)
        {
            return 1;
        }

        // For 20 a year: 1 - 0.8^(1/12) ≈ 0.0184, so about 1.84% a month, which over twelve
        // independent months leaves 0.8 odds of no event.
        return 1.0 - Math.Pow(1.0 - perYearPercent / 100.0, 1.0 / 12.0);
    }

    /// <summary>The first of the month, UTC: the key a month draws under.</summary>
    public static DateTime MonthStart(DateTime t) => new(t.Year, t.Month, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>Still working for a living: not retired, no retired archetype or industry, not booking for a group.</summary>
    public static bool InWork(Client c)
    {
        // An empty ArchetypeId counts as not in work. Once Apply stamps RetiredUtc, this is false
        // for good, which blocks later promotions, children and retirements.
        return c.RetiredUtc is null && c.ArchetypeId.Length > 0 && c.ArchetypeId != "retired-couple" && c.Profile.Industry != "Retired" && !c.Profile.BooksForGroup;
    }

    /// <summary>
    /// The months not yet drawn, oldest first, up to the present month. An unstamped client owes
    /// nothing; a lapse longer than the catch-up window owes only the window.
    /// </summary>
    public static IReadOnlyList<DateTime> MonthsDue(Client c, DateTime nowUtc, LifeEventOptions o)
    {
        // Draw stamps an unstamped client before calling here, so this empty case only matters for
        // other callers.
        if (c.LifeDrawnUtc is not { } drawn)
        {
            return Array.Empty<DateTime>();
        }

        // Months are compared as first-of-month UTC keys, so the day and time of the stamp and of
        // now do not matter.
        var now = MonthStart(nowUtc);
        var first = MonthStart(drawn).AddMonths(1);
        // The catch-up window counts the present month, so a setting of 12 reaches back eleven
        // months. A setting of zero or less is treated as one, leaving only the present month.
        var floor = now.AddMonths(-(Math.Max(1, o.MaxCatchUpMonths) - 1));
        // Stamped in March with now in June gives April, May and June. With a window of 2 the
        // floor is May, so April is skipped and never drawn.
        if (first < floor)
        {
            first = floor;
        }

        var due = new List<DateTime>();
        // If the stamp is already this month, first lies past now and the list is empty.
        for (var m = first; m <= now; m = m.AddMonths(1))
        {
            due.Add(m);
        }

        return due;
    }

    /// <summary>
    /// Draw this client's overdue months, oldest first: apply what happened, advance the stamp.
    /// An unstamped client (the first pass, or an upgrade from a world before this feature) is
    /// stamped this month and owes nothing.
    /// </summary>
    public static List<LifeChange> Draw(Client c, DateTime nowUtc, LifeEventInputs x, ClientLivesOptions lives)
    {
        var changes = new List<LifeChange>();
        // With life events off, nothing is drawn and the stamp is left as it is.
        if (!lives.LifeEventsOn)
        {
            return changes;
        }

        var o = lives.LifeEvents;
        if (c.LifeDrawnUtc is null)
        {
            c.LifeDrawnUtc = MonthStart(nowUtc);
            return changes;
        }

        foreach (var month in MonthsDue(c, nowUtc, o))
        {
            // The generator depends only on the client id and the month, so redrawing the same
            // month always gives the same events.
            var roll = MonthRoll(c.Id, month);
            // One die per kind is taken up front, in Order sequence, so each kind's die does not
            // depend on how many values Apply later takes from the same generator.
            var dice = Order.ToDictionary(k => k, _ => roll.NextDouble());
            // A day from 0 to days-in-month minus 1 is added to the first of the month, and an
            // hour from 8 to 19.
            var at = month.AddDays(roll.Next(1, DateTime.DaysInMonth(month.Year, month.Month) + 1) - 1).AddHours(roll.Next(8, 20));
            // In the present month the random day may lie ahead; the event is pulled back to now
            // so nothing is dated in the future.
            if (at > nowUtc)
            {
                at = nowUtc;
            }

            foreach (var kind in Order)
            {
                // PerYearPercent is keyed by the kind's name. A missing key gives 0, a chance of
                // 0, and a die in [0,1) is never below it.
                if (dice[kind] < MonthChance(o.PerYearPercent.GetValueOrDefault(kind.ToString())))
                {
                    // Apply returns null when the client does not qualify, so a winning die can
                    // still produce nothing.
                    var change = Apply(c, kind, at, roll, x, lives);
                    if (change is not null)
                    {
                        changes.Add(change);
                        // The mood is begun only for changes that happened, at the event time,
                        // with now as the current time.
                        StateFor(c, change, at, nowUtc, x.World.Options.Styles.States);
                    }
                }
            }

            foreach (var change in Children(c, month, at, roll, x, lives))
            {
                changes.Add(change);
                StateFor(c, change, at, nowUtc, x.World.Options.Styles.States);
            }

            if (lives.DriftOn)
            {
                // Fortune uses its own generator keyed by the client and a month string, so it is
                // independent of what the month roll has already used.
                var fortune = ClientDrift.Fortune(c, month, at,
                    LivesRoll.Mixed(c.Id, FormattableString.Invariant($"drift:fortune:{month:yyyy-MM}")), lives.Drift, x.World.Money);
                if (fortune is not null)
                {
                    changes.Add(fortune);
                    StateFor(c, fortune, at, nowUtc, x.World.Options.Styles.States);
                }
            }

            // The wedding is not passed to StateFor; Wedding begins its own state with its own
            // dates.
            if (Wedding(c, at, nowUtc, LivesRoll.Mixed(c.Id, FormattableString.Invariant($"states:wedding:{month:yyyy-MM}")), x.World.Options.Styles.States) is { } wedding)
            {
                changes.Add(wedding);
            }
        }

        // The stamp jumps to this month even when the catch-up window skipped older months, so
        // those are never owed again.
        c.LifeDrawnUtc = MonthStart(nowUtc);
        return changes;
    }

    private static void StateFor(Client c, LifeChange change, DateTime at, DateTime now, ClientStatesOptions o)
    {
        // Worked out before the switch but used only for a fortune with a negative sign. The firm
        // is named only when the client has a company and is in work.
        var firm = c.Company is { Length: > 0 } co && InWork(c) ? $"Watching costs after a hard year at {co}" : "Watching costs after a hard year";
        // Kinds with no case here, such as School, University, Retirement and Wedding, begin no
        // state.
        switch (change.Kind)
        {
            case ClientHistoryKind.Promotion:
                ClientStates.Begin(c, "Celebrating", now, o, "Celebrating a promotion", from: at);
                break;
            case ClientHistoryKind.Graduated:
                ClientStates.Begin(c, "Celebrating", now, o, "Celebrating a graduation", from: at);
                break;
            case ClientHistoryKind.Child:
                ClientStates.Begin(c, "Family", now, o, "A new baby at home", from: at);
                break;
            case ClientHistoryKind.Move:
                // Apply has already set HomeIcao, so the text names the new home.
                ClientStates.Begin(c, "Settling", now, o, $"Settling into a new home ({c.HomeIcao})", from: at);
                break;
            case ClientHistoryKind.SecondHome:
                ClientStates.Begin(c, "Settling", now, o, "Settling into a second home", from: at);
                break;
            case ClientHistoryKind.Fortune:
                if (change.Sign < 0)
                {
                    ClientStates.Begin(c, "Lean", now, o, firm, from: at);
                }
                else
                {
                    ClientStates.Begin(c, "Flush", now, o, "A strong year", from: at);
                }

                break;
        }
    }

    /// <summary>
    /// A grown child's wedding: the first grown, unmarried child who draws one gets a date inside
    /// the wedding window that is still to come, held where the child studied, else at home. The
    /// state begins with the announcement and the child is marked married from that date. Null
    /// unless the states are on and the state can begin.
    /// </summary>
    private static LifeChange Wedding(Client c, DateTime at, DateTime now, Random roll, ClientStatesOptions o)
    {
        // All three are needed: states on, at least one child, and a Wedding entry in the state
        // table.
        if (!o.Enabled || c.Household is not { Children.Count: > 0 } h || !o.States.ContainsKey("Wedding"))
        {
            return null;
        }

        for (var i = 0; i < h.Children.Count; i++)
        {
            var child = h.Children[i];
            // The stage and married checks come first, so only grown, unmarried children use a die
            // from the generator.
            if (child.Stage != "Grown" || child.MarriedUtc is not null || roll.NextDouble() >= MonthChance(o.WeddingPerYearPercent))
            {
                continue;
            }

            // WeddingDays is used only when it has exactly two entries, and the larger bound is
            // raised to the smaller if given reversed. Otherwise 30 to 90 days applies.
            var days = o.WeddingDays is { Length: 2 } w ? (Min: w[0], Max: Math.Max(w[0], w[1])) : (Min: 30, Max: 90);
            // With 30 to 90, the draw adds 30 plus 0 to 60 days to the event's date, at
            // WeddingHour on that day.
            var date = at.Date.AddDays(days.Min + roll.Next(0, days.Max - days.Min + 1)).AddHours(o.WeddingHour);
            // A window starting at zero or less can put the date at or before now; that child is
            // passed over and the next one is tried.
            if (date <= now)
            {
                continue;
            }

            // The wedding is held at the university airport when the child studied away from home,
            // otherwise at the client's home.
            var ground = child.UniversityIcao is { Length: > 0 } uni && uni != c.HomeIcao ? uni : c.HomeIcao;
            // The span passed runs from WeddingWeekDays days before the wedding day to
            // WeddingWeekDays plus one days after it.
            if (!ClientStates.Begin(c, "Wedding", now, o, $"{child.Name}'s wedding", ground, date, null,
                    date.Date.AddDays(-o.WeddingWeekDays), date.Date.AddDays(o.WeddingWeekDays + 1)))
            {
                // If the state cannot begin, no child is marked married and no other child is
                // tried this month.
                return null;
            }

            // The household is round-tripped through JSON and the copy is edited, then swapped in
            // whole.
            var married = Copy(h);
            married.Children[i].MarriedUtc = date;
            c.Household = married;

            return new LifeChange(ClientHistoryKind.Wedding, at, $"{c.Name}'s child {child.Name} is getting married");
        }

        return null;
    }

    private static LifeChange Apply(Client c, ClientHistoryKind kind, DateTime at, Random roll, LifeEventInputs x,
        ClientLivesOptions lives)
    {
        var o = lives.LifeEvents;
        switch (kind)
        {
            case ClientHistoryKind.Promotion:
                if (!InWork(c))
                {
                    break;
                }

                // Compounds on the current budget: 100 with 10 becomes 110, and a second promotion
                // makes it 121. The result is rounded to two places.
                c.LifeBudgetPercent = Math.Round(Budget(c) * (1.0 + o.PromotionBudgetPercent / 100.0), 2);
                // A separate die from the same generator; a PromotionClassUpPercent of 25 moves
                // the class up a quarter of the time.
                if (roll.NextDouble() * 100 < o.PromotionClassUpPercent)
                {
                    c.PreferredClass = Larger(c.PreferredClass);
                }

                return new LifeChange(kind, at, c.Company is { Length: > 0 } co ? $"{c.Name} has been promoted at {co}" : $"{c.Name} has been promoted");
            case ClientHistoryKind.SecondHome:
                // A group booking office does not grow second homes.
                if (c.Profile.SecondHomes.Count >= o.MaxSecondHomes || c.Profile.BooksForGroup)
                {
                    break;
                }

                // The second homes and the main home, compared without regard to case, are all
                // ruled out for the picker.
                var taken = c.Profile.SecondHomes.Select(h => h.Icao).Append(c.HomeIcao).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var picked = new ClientFactory(x.World, roll).PickSecondHome(c.HomeIcao, taken, c);
                if (picked is null)
                {
                    break;
                }

                var profile = ClientFactory.Copy(c.Profile);
                profile.SecondHomes.Add(picked);
                c.Profile = profile;
                // Season names the home from the months it is used.
                return new LifeChange(kind, at, $"{c.Name} has a new {Season(picked.Months)} at {picked.Icao}");
            case ClientHistoryKind.Move:
            {
                if (c.Profile.BooksForGroup)
                {
                    break;
                }
                // MoveTo may yield null when no in-region home is found; the move is then dropped,
                // as it is when the pick is the current home.
                var (icao, region) = MoveTo(c, roll, x, o);
                if (icao is null || region is null || string.Equals(icao, c.HomeIcao, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                var old = c.HomeIcao;
                // The client travels with the move only when they are at the old home and idle,
                // and no trip is in the works. A null InTheWorks counts as
                // nothing in the works.
                if (string.Equals(c.CurrentIcao, old, StringComparison.OrdinalIgnoreCase) && c.Intent is ClientIntent.Home
                    && x.InTheWorks?.Invoke(c) != true)
                {
                    c.CurrentIcao = icao;
                }

                c.HomeIcao = icao;
                c.RegionId = region;
                // The old home goes with the change, so readers of the history can see where they
                // moved from.
                return new LifeChange(kind, at, $"{c.Name} has moved home from {old} to {icao}", old);
            }
            case ClientHistoryKind.Child:
            {
                // Only working clients with households on, a household present and fewer than
                // MaxChildren children can have a child.
                if (!InWork(c) || !lives.HouseholdOn || c.Household is not { } h || h.Children.Count >= o.MaxChildren)
                {
                    break;
                }

                var whole = Copy(h);
                // The child takes the client's last name, or the whole name when Split gives none.
                var last = PersonName.Split(c.Name).Item2;
                var surname = last is { Length: > 0 } ? last : c.Name;
                var pool = x.World.Names.PoolFor(c.HomeIcao, roll, 15);
                // With an empty first-name pool the child gets a fixed first name.
                var firstName = pool.First.Count == 0 ? "Alex" : pool.First[roll.Next(pool.First.Count)];
                // StageFromUtc is set only under drift, where it starts the child's stage clock.
                var child = new HouseholdChild { Name = $"{firstName} {surname}", Stage = "Young", StageFromUtc = lives.DriftOn ? at : null };
                whole.Children.Add(child);
                c.Household = whole;
                return new LifeChange(kind, at, $"{c.Name} has a new child, {child.Name}");
            }
            case ClientHistoryKind.Retirement:
            {
                if (!InWork(c))
                {
                    break;
                }

                // Retirement is last in Order, so a promotion or child drawn in the same month
                // still applies first.
                c.RetiredUtc = at;
                // The budget is scaled by RetirementBudgetPercent in the same way a promotion
                // scales it.
                c.LifeBudgetPercent = Math.Round(Budget(c) * (1.0 + o.RetirementBudgetPercent / 100.0), 2);
                var retiree = ClientFactory.Copy(c.Profile);
                if (lives.DriftOn)
                {
                    retiree.Styles = ClientDrift.Retired(retiree.Styles, lives.Drift);
                }

                // A retiree no longer travels on executive business: that share moves to leisure.
                var exec = retiree.Motives.GetValueOrDefault("Executive");
                // Executive 0.4 and Leisure 0.2 become Leisure 0.6 with no Executive key, so the
                // total share is kept.
                if (exec > 0)
                {
                    retiree.Motives.Remove("Executive");
                    retiree.Motives["Leisure"] = retiree.Motives.GetValueOrDefault("Leisure") + exec;
                }

                c.Profile = retiree;
                return new LifeChange(kind, at, c.Company is { Length: > 0 } crp ? $"{c.Name} has retired from {crp}" : $"{c.Name} has retired");
            }
        }

        return null;
    }

    /// <summary>
    /// The children of the household, whose stage moves: young to school, school to university,
    /// the university years to grown.
    /// </summary>
    private static List<LifeChange> Children(Client c, DateTime month, DateTime at, Random roll, LifeEventInputs x,
        ClientLivesOptions lives)
    {
        var changes = new List<LifeChange>();
        if (!lives.HouseholdOn || c.Household is not { Children.Count: > 0 } h)
        {
            return changes;
        }

        var o = lives.LifeEvents;
        // Without drift, university start uses the University kind's yearly rate as a flat monthly
        // chance.
        var chance = MonthChance(o.PerYearPercent.GetValueOrDefault(ClientHistoryKind.University.ToString()));
        Household whole = null;
        for (var i = 0; i < h.Children.Count; i++)
        {
            var child = h.Children[i];
            // A die is taken for every child every month, whether or not it is used, so the
            // generator's sequence stays aligned across months.
            var dice = roll.NextDouble();
            // Under drift each child keeps a stage clock of their own.
            var drift = lives.DriftOn ? lives.Drift : null;
            // The clock start comes from ClientDrift and is needed below only when drift is on,
            // hence the null-forgiving reads.
            var start = drift is null ? null : (DateTime?)ClientDrift.StageFrom(c, child, i, month, drift);
            if (drift is not null && child.StageFromUtc is null)
            {
                (whole ??= Copy(h)).Children[i].StageFromUtc = start;
            }

            // Only under drift does a young child move to school.
            if (drift is not null && child.Stage == "Young" && ClientDrift.SchoolDue(start!.Value, month, drift))
            {
                whole ??= Copy(h);
                whole.Children[i].Stage = "School";
                whole.Children[i].StageFromUtc = at;
                changes.Add(new LifeChange(ClientHistoryKind.School, at, $"{c.Name}'s child {child.Name} has started school"));
                // Each child moves at most one stage in a month.
                continue;
            }

            // Under drift the university start is decided by ClientDrift from the clock and the
            // home airport's country, or null when the home airport is unknown.
            var startDue = drift is null
                ? dice < chance
                : ClientDrift.UniversityDue(start!.Value, month, drift,
                    x.World.Airports.TryGetValue(c.HomeIcao, out var home) ? home.Country : null);
            // When no university can be found, the child stays at school and may try again in a
            // later month.
            if (child.Stage == "School" && startDue && University(c, roll, x) is { } uni)
            {
                whole ??= Copy(h);
                var set = whole.Children[i];
                set.Stage = "University";
                set.UniversityId = uni.Id;
                set.UniversityName = uni.Name;
                set.UniversityIcao = uni.AirportIcao;
                set.StartedUtc = at;
                set.StageFromUtc = at;
                changes.Add(new LifeChange(ClientHistoryKind.University, at, $"{c.Name}'s child {set.Name} has started at {uni.Name}"));
                continue;
            }

            // A child without a StartedUtc never graduates here.
            if (child.Stage == "University" && child.StartedUtc is { } started)
            {
                var grad = GraduationUtc(started, o);
                // Starting in any month of year Y with three university years gives mid-June of
                // Y+3. The child graduates in the first drawn month from that June on.
                if (MonthStart(grad) <= month)
                {
                    whole ??= Copy(h);
                    var set = whole.Children[i];
                    set.Stage = "Grown";
                    // Within June itself the random event time may fall before the graduation day,
                    // so the earlier of the two is used. In later catch-up months the graduation
                    // date is kept.
                    var when = grad < at ? grad : at;
                    changes.Add(new LifeChange(ClientHistoryKind.Graduated, when,
                        set.UniversityName is { Length: > 0 } uniName
                            ? $"{c.Name}'s child {set.Name} has graduated from {uniName}"
                            : $"{c.Name}'s child {set.Name} has graduated"));
                }
            }
        }

        // All child edits in the month are made on one copy and swapped in once.
        if (whole is not null)
        {
            c.Household = whole;
        }

        return changes;
    }

    /// <summary>
    /// Mid-June of the year started plus the university years.
    /// </summary>
    public static DateTime GraduationUtc(DateTime startedUtc, LifeEventOptions o)
        => new(startedUtc.Year + Math.Max(1, o.UniversityYears), 6, 15, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// A university for the child: one of the five nearest in the home country, else the nearest
    /// anywhere. Null when there is none.
    /// </summary>
    private static Institution University(Client c, Random roll, LifeEventInputs x)
    {
        // With no institutions or an unknown home airport there is no university.
        var list = x.World.Institutions;
        if (list is not { Count: > 0 } || !x.World.Airports.TryGetValue(c.HomeIcao, out var home))
        {
            return null;
        }

        // Only institutions of kind University whose airport is known are kept, each paired with
        // its distance in nautical miles from home.
        var near = list.Where(i => string.Equals(i.Kind, "University", StringComparison.OrdinalIgnoreCase) && x.World.Airports.ContainsKey(i.AirportIcao))
            .Select(i => (i, nm: GeoMath.DistanceNm(home.Latitude, home.Longitude, x.World.Airports[i.AirportIcao].Latitude, x.World.Airports[i.AirportIcao].Longitude)))
            .ToList();
        if (near.Count == 0)
        {
            return null;
        }

        // Up to five of the nearest in the home country are kept, and one is picked at random.
        // When none are in the country, the single nearest anywhere is returned.
        var own = near.Where(t => string.Equals(t.i.Country, home.Country, StringComparison.OrdinalIgnoreCase)).OrderBy(t => t.nm).Take(5).ToList();
        return own.Count > 0 ? own[roll.Next(own.Count)].i : near.MinBy(t => t.nm).i;
    }

    private static (string Icao, string Region) MoveTo(Client c, Random roll, LifeEventInputs x, LifeEventOptions o)
    {
        // With MoveInRegionPercent at 80, one draw in five tries a move out of the region.
        if (roll.NextDouble() * 100 >= o.MoveInRegionPercent)
        {
            // The HQ and meeting airports are the candidates. OfType drops a null HQ, and each
            // kept airport must be known, not the current home, and in a different known region.
            var near = new[] { c.Profile.HqIcao }
                .Concat(c.Profile.MeetingIcaos)
                .OfType<string>()
                .Where(i => i.Length > 0 && !string.Equals(i, c.HomeIcao, StringComparison.OrdinalIgnoreCase) && x.World.Airports.ContainsKey(i))
                .Select(i => (Icao: i, Region: x.RegionOf(i)))
                .Where(p => p.Region is not null && p.Region != c.RegionId)
                .ToList();
            if (near.Count > 0)
            {
                return near[roll.Next(near.Count)];
            }
        }

        // The fallback is an in-region home, also used when no out-of-region candidate exists. The
        // pick may be null, which Apply then drops.
        return (x.HomeInRegion(c, roll), c.RegionId);
    }

    /// <summary>
    /// One generator per client and month: the two halves of the client's id folded together,
    /// salted with the month and mixed, so two months do not share a sequence.
    /// </summary>
    private static Random MonthRoll(Guid id, DateTime month)
    {
        // The id's sixteen bytes are read as two 64-bit halves and XORed together.
        var b = id.ToByteArray();
        // Year times twelve plus month is different for every month, so each month gets its own
        // salt.
        var salt = (month.Year * 12L + month.Month) * unchecked((long)0x9E3779B97F4A7C15);
        var x = (BitConverter.ToUInt64(b, 0) ^ BitConverter.ToUInt64(b, 8)) ^ (ulong)salt;
        // Shift-XOR and multiply rounds spread the salt across all bits before the seed is taken.
        x = (x ^ (x >> 30)) * unchecked((ulong)(long)0xBF58476D1CE4E5B9);
        x = (x ^ (x >> 27)) * unchecked((ulong)(long)0x94D049BB133111EB);
        x ^= x >> 31;
        // The high and low halves are folded into the 32-bit seed that Random takes.
        return new Random(unchecked((int)(x ^ (x >> 32))));
    }

    /// <summary>The client's own trip budget (100 where it has never been raised).</summary>
    public static double Budget(Client c) => c.LifeBudgetPercent > 0 ? c.LifeBudgetPercent : 100;

    /// <summary>
    /// The next class up from what they fly, skipping Regional and Vvip; the same class where
    /// there is none larger.
    /// </summary>
    public static AircraftClass Larger(AircraftClass cls)
    {
        // Takes the smallest enum value above the current one, leaving out Regional and Vvip. This
        // relies on the enum's declared order. With nothing larger, DefaultIfEmpty keeps the
        // current class.
        return Enum.GetValues<AircraftClass>().Where(k => k > cls && k is not (AircraftClass.Regional or AircraftClass.Vvip)).DefaultIfEmpty(cls).Min();
    }

    private static string Season(IReadOnlyCollection<int> months)
    {
        // January or December makes it a winter home. Otherwise July makes it a summer home, and
        // any other set of months a second home.
        return months.Contains(1) || months.Contains(12) ? "winter home" : months.Contains(7) ? "summer home" : "second home";
    }

    private static Household Copy(Household h) => JsonSerializer.Deserialize<Household>(JsonSerializer.Serialize(h));

    /// <summary>
    /// Whether the trip must go: the agenda date it serves is at least <paramref name="mustGoImportance"/>,
    /// or it flies to an event, as <see cref="ClientAgenda.MustGo"/> rules for the date itself.
    /// </summary>
    public static bool MustGo(Trip trip, int? agendaImportance, int mustGoImportance) =>
        agendaImportance >= mustGoImportance || trip.EventId is not null;

    /// <summary>Whether the trip must go, by the importance threshold of the options.</summary>
    public static bool MustGo(Trip trip, int? agendaImportance, LifeEventOptions o) => MustGo(trip, agendaImportance, o.MustGoImportance);

    /// <summary>
    /// A trip home: a return leg, or one that starts away from the client's home and whose last
    /// leg ends there.
    /// </summary>
    public static bool IsWayHome(Trip trip, string homeIcao)
    {
        // A return leg always counts. Otherwise the home must be non-empty, the trip must start
        // elsewhere, and its itinerary's last leg must end at home.
        return trip.ReturnOfTripId.HasValue || homeIcao is { Length: > 0 } home && trip.OriginIcao != home && Itinerary.Of(trip) is { Count: > 0 } legs && legs[^1].ToIcao == home;
    }

    /// <summary>
    /// Must-go when deciding cancels: a must-go trip, or the client's way home.
    /// </summary>
    public static bool MustGoForCancels(Trip trip, int? agendaImportance, string homeIcao, int fromImportance)
    {
        // A cancel decision treats the trip home as if it were must-go, whatever its importance.
        return MustGo(trip, agendaImportance, fromImportance) || IsWayHome(trip, homeIcao);
    }

    /// <summary>
    /// A miss: the trip was partly completed or left incomplete, or cancelled with a penalty.
    /// </summary>
    public static bool Missed(TripOutcome outcome, decimal penalty)
    {
        // A cancellation with no penalty is not a miss.
        return outcome is TripOutcome.Alternate or TripOutcome.Stranded || outcome == TripOutcome.Cancelled && penalty > 0;
    }

    /// <summary>Lower-cased subject, for text the tracker writes into the client's mouth.</summary>
    private static string Lower(string s)
    {
        // Only a subject starting with "The " is changed: "The gala" becomes "the gala". Any other
        // text is returned as is.
        return s.Length > 1 && char.IsUpper(s[0]) && !char.IsUpper(s[1]) && s.StartsWith("The ", StringComparison.Ordinal)
            ? char.ToLowerInvariant(s[0]) + s[1..]
            : s;
    }

    /// <summary>What a client says after a missed trip.</summary>
    public static string MissedLine(string what) => $"You never came for {Lower(what)}.";

    /// <summary>What a client says after being fetched home from where they were stuck.</summary>
    public static string RescueLine(string fromIcao) => $"You got us home from {fromIcao} when we were stuck.";

    /// <summary>
    /// The weight a miss carries while it is fresh: the timing factor (at least one) within the set
    /// number of days after the last miss, else one.
    /// </summary>
    public static double TimingFactor(DateTime? lastMissedUtc, DateTime nowUtc, LifeEventOptions o)
    {
        // With 14 days and factor 2, a miss five days ago weighs 2, and one fifteen days ago
        // weighs 1. A last miss dated after now also weighs 1, and a factor below one is raised to
        // one.
        return lastMissedUtc is { } at && at <= nowUtc && (nowUtc - at).TotalDays < o.MissedTimingDays ? Math.Max(1, o.MissedTimingFactor) : 1;
    }

    /// <summary>Prefixes a line with the month and year of the given date.</summary>
    public static string Dated(DateTime atUtc, string line) => $"{atUtc.ToString("MMM yyyy", Us)} · {line}";

    /// <summary>
    /// The invariant culture, so the month abbreviation in Dated does not follow the machine's
    /// locale.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.InvariantCulture;
    /// <summary>
    /// The dice in Draw are taken in this order and the kinds are applied in it, so reordering it
    /// changes every client's draws.
    /// </summary>
    private static readonly ClientHistoryKind[] Order =
    [
        ClientHistoryKind.Promotion,
        ClientHistoryKind.SecondHome,
        ClientHistoryKind.Move,
        ClientHistoryKind.Child,
        ClientHistoryKind.Retirement
    ];
}
