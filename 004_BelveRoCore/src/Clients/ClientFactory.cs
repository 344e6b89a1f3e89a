/*
 * Builds simulated air-charter clients from weighted archetypes and fills in what older saved
 * clients lack. Create draws from one shared Random: the archetype, the name, the profile places,
 * the ties and the interests, then the id, company, class and trips. Because of that, the order of
 * the draws decides every seeded result. Leisure-interest and golf draws use their own streams
 * seeded from the client's traits, so they never shift the factory's stream. The static enrichment
 * passes build a fresh factory or roll seeded from the client's id. Each pass only fills a field
 * that is unset or unchecked, and it swaps in a copied profile rather than editing the existing
 * one.
 */
using System.Linq;
using System.Text.Json;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Names;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Clients;

/// <summary>
/// Assembles a synthetic client from an archetype at a place: a named, classed booker with a
/// profile — company, meeting and holiday places, second home, teams, institution ties and
/// interests — plus the enrichment passes that fill in what an older client record lacks.
/// </summary>
public sealed class ClientFactory
{
    /// <summary>
    /// The shared data every draw reads: archetypes, airports, curated destinations, name pools,
    /// teams, institutions and options.
    /// </summary>
    private readonly ClientWorld world;
    /// <summary>
    /// The single draw stream for all instance helpers. Adding, removing or reordering any call
    /// that consumes it changes every later result of a seeded run.
    /// </summary>
    private readonly Random random;

    /// <summary>
    /// Caps both the person-name loop and the company-name loop at 50 draws. After the last draw a
    /// still-taken name is kept rather than failing.
    /// </summary>
    private const int MaxNameTries = 50;

    /// <summary>
    /// The enrichment passes construct this with a Random seeded from a client's id bytes, so each
    /// client's missing fields redraw the same way on every run.
    /// </summary>
    public ClientFactory(ClientWorld world, Random random)
    {
        this.world = world;
        this.random = random;
    }

    /// <summary>
    /// When true, a client's id is drawn from the factory's random stream instead of
    /// <see cref="Guid.NewGuid"/> — so a seeded generator pass builds the same clients every time it
    /// runs.
    /// </summary>
    public bool SeededIds { get; set; }

    /// <summary>
    /// Builds a client at <paramref name="homeIcao"/> in <paramref name="regionId"/>, rolling its
    /// archetype from the full mix. <paramref name="taken"/> is the set of names already in use:
    /// a rolled name that's taken is re-rolled (up to <see cref="MaxNameTries"/>).
    /// <paramref name="takenCompanies"/> is the company-name side of the same rule
    /// (<see cref="FreeCompanyName"/>). Null sets allow a reused name.
    /// </summary>
    public Client Create(string homeIcao, string regionId, IReadOnlySet<string>? taken = null, IReadOnlySet<string>? takenCompanies = null)
    {
        // The zone factor only applies when culture archetypes are on, and it defaults to 1 for
        // archetypes the zone doesn't list. For example, a base weight of 3 with a zone factor of
        // 0.5 competes as 1.5.
        var zone = world.CultureOptions is { ArchetypesOn: true } ? world.ZoneOf(homeIcao) : null;
        var archetype = PickWeighted(world.Archetypes.Select(x => (x,
            x.Weight * (zone?.Archetypes.GetValueOrDefault(x.Id, 1d) ?? 1d))));

        var namer = world.Namer;
        string first;
        string last;
        string name;
        // A configured namer takes over naming entirely. Otherwise the region's name pools are
        // used with a re-roll loop.
        if (namer != null)
        {
            // The namer route: the name, its family part, and the taken-name guard.
            var named = namer.Name(regionId, homeIcao, $"client:{random.Next():x8}{random.Next():x8}",
                world.Options.ForeignNamePercent, couple: archetype.Id == "retired-couple", isTaken: n => taken?.Contains(n) ?? false);
            first = named.First;
            last = named.Family;
            name = named.Name;
        }
        else
        {
            // The named-pools route: uniqueness by re-rolls (up to MaxNameTries); a couple's second
            // first name differs from the first where the pool allows.
            var attempt = 0;
            // The loop stops on a free name or once attempt reaches MaxNameTries, so at most 50
            // names are drawn. The pool itself is re-drawn each pass, so a re-roll may land in the
            // foreign-name pool.
            do
            {
                var pool = world.Names.PoolFor(homeIcao, random, world.Options.ForeignNamePercent);
                first = Pick(pool.First);
                last = Pick(pool.Last);
                // The couple's second first name excludes the first one. DefaultIfEmpty repeats
                // the first name when the pool has no other, giving a name like "X and X Y".
                name = archetype.Id == "retired-couple"
                    ? $"{first} and {Pick(pool.First.Where(f => f != first).DefaultIfEmpty(first).ToList())} {last}"
                    : $"{first} {last}";
            } while (taken != null && taken.Contains(name) && ++attempt < MaxNameTries);
        }

        var industry = Pick(archetype.Industries);
        // Only the industry "Retired" counts as having no company. CompanyName then uses family
        // patterns, and no HQ airport is set.
        var hasCompany = industry != "Retired";

        // Both candidate lists exclude the home airport and are narrowed by Nearby, which falls
        // back to the whole list when nothing is in range.
        var executive = Nearby(world.Curated.Where(d => d.TripTypes.Contains(TripType.Executive) && d.Icao != homeIcao), homeIcao);
        var leisure = Nearby(world.Curated.Where(d => d.TripTypes.Contains(TripType.Leisure) && d.Icao != homeIcao), homeIcao);

        // PartySize and LeadTimeDays must be exactly two-element arrays, or the fallbacks 1–1 and
        // 1–7 apply. Punctuality is uniform in its range or 0.8, rounded to two decimals. Motives
        // is copied so that editing a profile never alters the shared archetype.
        var profile = new ClientProfile
        {
            Industry = industry,
            Role     = Pick(archetype.Roles),
            PartyMin = archetype.PartySize is [var lo, _] ? lo : 1,
            PartyMax = archetype.PartySize is [_, var hi] ? hi : 1,
            Punctuality = Math.Round(Range(archetype.Punctuality, 0.8), 2),
            LeadTimeDaysMin = archetype.LeadTimeDays is [var la, _] ? la : 1,
            LeadTimeDaysMax = archetype.LeadTimeDays is [_, var lb] ? lb : 7,
            BooksForGroup = archetype.BooksForGroup,
            Motives = new Dictionary<string, double>(archetype.Motives)
        };

        // Next(2, 5) yields 2 to 4, but PickDistinct caps at the list size, so a single nearby
        // executive place gives one meeting airport.
        if (archetype.Motives.GetValueOrDefault("Executive") > 0 && executive.Count > 0)
        {
            // Two to four distinct meeting airports, drawn from the nearby executive places.
            profile.MeetingIcaos = PickDistinct(executive, random.Next(2, 5)).Select(d => d.Icao).ToList();
            // The HQ coin flip consumes a draw only for clients with a company, because the
            // conditional short-circuits.
            profile.HqIcao = hasCompany ? (Chance(50) ? homeIcao : profile.MeetingIcaos[0]) : null; // retired clients have no company
        }

        // The leisure-interest lean: its roll comes from its own stream seeded by the client's
        // name, home, archetype, industry and role, so it never shifts the factory's draws.
        LeisureInterests.Lean? lean = null;
        // The roll is computed whether or not leisure interests are enabled, and DrawGolfPlaces
        // and LeanForGolf reuse it later.
        var topicsRoll = LeisureInterests.Roll(name, homeIcao, archetype.Id, industry, profile.Role);

        // An unknown home airport passes latitude 0 to the lean. An empty draw is stored as null,
        // but the checked flag is still set.
        if (world.Options.LeisureInterests.Enabled)
        {
            var born = LeisureInterests.Draw(archetype, topicsRoll);
            profile.LeisureInterests = born.Count > 0 ? born : null;
            profile.LeisureStrengths = LeisureInterests.DrawStrengths(born, topicsRoll, world.Lives);
            profile.LeisureInterestsChecked = true;
            lean = LeisureInterests.For(world, profile, Guid.Empty,
                world.Airports.TryGetValue(homeIcao, out var home) ? home.Latitude : 0, false);
        }

        if (leisure.Count > 0)
        {
            // One to three holiday places, capped again by the leisure list size inside the
            // distinct draws.
            var count = random.Next(1, 4);
            // A lean weights the holiday sample; without one it is a plain distinct draw.
            profile.HolidayIcaos = (lean != null
                    ? LeisureInterests.PickDistinct(random, leisure, count, LeisureInterests.MakingWeights(lean, leisure, _ => 1))
                    : PickDistinct(leisure, count))
                .Select(d => d.Icao).ToList();
            // The second-home chance is rolled only when there are leisure places, so clients
            // without any consume no draw here.
            if (Chance(archetype.SecondHomePercent))
            {
                // A non-remote place with a positive leisure weight.
                var homePool = leisure.Where(d => !d.Remote && d.Weight > 0).ToList();
                if (homePool is { Count: > 0 })
                {
                    // The weights line up with homePool by index, which is why both are built from
                    // the same list in the same order.
                    var homeWeights = lean != null
                        ? LeisureInterests.MakingWeights(lean, homePool, d => d.Weight)
                        : (IReadOnlyList<double>)homePool.Select(d => d.Weight).ToList();
                    var home = PickWeighted(homePool.Select((d, i) => (d, homeWeights[i])));
                    // A home with no season months gets June–August or December–March on a coin
                    // flip. The arrays are copied so the shared static months are never exposed
                    // for editing.
                    var months = home.SeasonMonths.Count > 0 ? home.SeasonMonths.ToList()
                        : (Chance(50) ? Summer : Winter).ToList(); // never-closed home: a summer or winter place
                    profile.SecondHomes.Add(new SeasonalHome { Icao = home.Icao, Months = months });
                }
            }
        }

        // Chance runs before the team-count test, so the draw is consumed even when the world has
        // no teams. A sports-executive gets exactly one team; other archetypes get one or two.
        if (Chance(archetype.TeamFollowerPercent) && world.Teams.Count > 0)
        {
            profile.Teams = PickTeams(homeIcao, archetype.Id == "sports-executive" ? 1 : random.Next(1, 3));
        }

        // Ties read meeting, HQ, holiday and second-home airports, so moving this call earlier
        // would leave those places out of the in-place pool.
        profile.Ties = PickTies(archetype, homeIcao, profile); // after every other place draw — the ties read them
        // A client born while no institutions exist stays unchecked, so EnrichMissing draws its
        // ties once institutions are loaded.
        profile.TiesChecked = world.Institutions is { Count: > 0 }; // a born client is drawn against a named set

        profile.Interests = PickInterests(archetype);
        profile.InterestsChecked = true;
        // Golf places are drawn only when the factory-stream interests include golf. The redraw
        // uses topicsRoll, leaving the factory stream where it was.
        if (world.Options.LeisureInterests.Enabled && profile.Interests.Contains("golf"))
        {
            // Golf places come from the lean's stream; where they read places, the holiday and
            // second-home draws are redone toward them.
            LeisureInterests.DrawGolfPlaces(profile, topicsRoll, world.Options.LeisureInterests);
            if (LeisureInterests.GolfReadsPlaces(profile) && leisure.Count > 0)
                LeanForGolf(profile, leisure, topicsRoll, homeIcao);
        }

        // Initializer members are evaluated in written order. The 16 seeded id bytes are drawn
        // before the company, class and trip draws, so reordering these members changes every
        // seeded client.
        return new Client
        {
            Id = SeededIds ? new Guid(Enumerable.Range(0, 16).Select(_ => (byte)random.Next(256)).ToArray()) : Guid.NewGuid(),
            Name = name,
            Group = archetype.Group,
            Company = FreeCompanyName(industry, last, hasCompany, takenCompanies),
            ArchetypeId = archetype.Id,
            RegionId = regionId,
            HomeIcao = homeIcao,
            CurrentIcao = homeIcao,
            PreferredClass = ClassProfiles.FromRateKey(PickWeighted(archetype.Classes.Select(kv => (kv.Key, kv.Value)))),
            TripsPerYear = Math.Round(Range(archetype.TripsPerYear, 10), 1),
            Profile = profile
        };
    }

    /// <summary>
    /// Redraws a golf-leaning client's holidays and first second home toward the golf lean, from the
    /// given roll; a client without such a lean keeps its places.
    /// </summary>
    private void LeanForGolf(ClientProfile profile, IReadOnlyList<DestinationAirport> leisure, Random roll, string homeIcao)
    {
        // This lean is built with the final flag set to true, unlike the one in Create. A null
        // lean leaves the holidays and second home as already drawn.
        var lean = LeisureInterests.For(world, profile, Guid.Empty,
            world.Airports.TryGetValue(homeIcao, out var home) ? home.Latitude : 0, true);
        if (lean == null)
            return;
        // Keeps the holiday count while redrawing which places, all from the given roll rather
        // than the factory stream.
        if (profile.HolidayIcaos.Count > 0)
        {
            profile.HolidayIcaos = LeisureInterests.PickDistinct(roll, leisure, profile.HolidayIcaos.Count,
                    LeisureInterests.MakingWeights(lean, leisure, _ => 1))
                .Select(d => d.Icao).ToList();
        }
        // Only the first second home is ever redrawn; any further homes added later are left
        // alone.
        if (profile.SecondHomes.Count > 0)
        {
            var homePool = leisure.Where(d => !d.Remote && d.Weight > 0).ToList();
            if (homePool is { Count: > 0 })
            {
                var homeWeights = LeisureInterests.MakingWeights(lean, homePool, d => d.Weight);
                var pick = WeightedPick.Pick(roll, homePool.Select((d, i) => (d, homeWeights[i])));
                // An unchanged pick keeps the existing months. New months are drawn from the roll
                // only when the home actually changes.
                if (pick.Icao != profile.SecondHomes[0].Icao)
                {
                    profile.SecondHomes[0] = new SeasonalHome
                    {
                        Icao = pick.Icao,
                        Months = pick.SeasonMonths.Count > 0 ? pick.SeasonMonths.ToList()
                            : (roll.NextDouble() < 0.5 ? Summer : Winter).ToList()
                    };
                }
            }
        }
    }

    /// <summary>
    /// Each of the archetype's interests by its percent chance; a tech speaker is not also listed
    /// under the plain tech interest.
    /// </summary>
    public List<string> PickInterests(ClientArchetype a)
    {
        // One draw is made per interest in dictionary order, each kept when the roll falls under
        // its percent. For example, with tech at 50 and tech-speaker at 10, a client rolling both
        // ends up with only tech-speaker.
        var interests = a.Interests.Where(kv => Chance(kv.Value)).Select(kv => kv.Key).ToList();
        if (interests.Contains("tech-speaker"))
            interests.Remove("tech");
        return interests;
    }

    /// <summary>
    /// Fills in what an older client record lacks — household, styles, abroad holidays, the
    /// archetype's group flag, interests, leisure interests, company and ties — each from a stream
    /// seeded by the client's id, so a rerun draws the same. Fields already set are kept.
    /// </summary>
    public static void EnrichMissing(ClientWorld world, Client c)
    {
        // A client whose archetype id is no longer in the world is left completely unchanged by
        // every pass below.
        var archetype = world.Archetypes.FirstOrDefault(a => a.Id == c.ArchetypeId);
        // Household, styles and abroad each carry their own once-only guard, so calling
        // EnrichMissing repeatedly is idempotent for them.
        if (archetype != null)
            DrawHousehold(world, c);
        if (archetype != null)
            DrawStyles(world, c);
        if (archetype != null)
            DrawAbroad(world, c);
        // The group flag is the one field that is overwritten rather than filled. It always
        // follows the current archetype.
        if (archetype != null && c.Profile.BooksForGroup != archetype.BooksForGroup)
            c.Profile = WithGroup(c.Profile, archetype.BooksForGroup);
        if (archetype != null && !c.Profile.InterestsChecked)
        {
            // The seed folds the id bytes into an int, so the same client always gets the same
            // interests. The company and ties pass below uses a different fold, so the two streams
            // stay independent.
            var factory = new ClientFactory(world, new Random(c.Id.ToByteArray().Aggregate(23, (acc, b) => acc * 37 + b)));
            c.Profile = WithInterests(c.Profile, factory.PickInterests(archetype));
        }

        // Leisure interests only where none were checked yet.
        if (archetype != null && world.Options.LeisureInterests.Enabled && !c.Profile.LeisureInterestsChecked)
        {
            // The new profile is a copy with its fields replaced, so the client's previous profile
            // object is never mutated.
            var drawn = Copy(c.Profile);
            // Unlike Create, born interests here are drawn from the client id, and golf places
            // come from a named id-based roll.
            var born = LeisureInterests.Draw(archetype, c.Id);
            drawn.LeisureInterests = born.Count > 0 ? born : null;
            LeisureInterests.DrawGolfPlaces(drawn, LivesRoll.Of(c.Id, "golf-places"), world.Options.LeisureInterests);
            drawn.LeisureInterestsChecked = true;
            c.Profile = drawn;
        }

        // Entered when either the company is missing or ties are undrawn and institutions now
        // exist. Both share one id-seeded factory.
        if (archetype != null && (c.Company == null || (c.Profile.Ties.Count == 0 && !c.Profile.TiesChecked && world.Institutions is { Count: > 0 })))
        {
            var factory = new ClientFactory(world, new Random(c.Id.ToByteArray().Aggregate(19, (acc, b) => acc * 31 + b)));
            // The company name uses the client's family name, else the whole name.
            var last = PersonName.Split(c.Name).Last is { Length: > 0 } surname ? surname : c.Name;
            // A retired client has no company — never fabricate one for a null-industry archetype.
            c.Company ??= factory.CompanyName(c.Profile.Industry.Length > 0 ? c.Profile.Industry : archetype.Industries.FirstOrDefault() ?? "", last, c.Profile.Industry != "Retired");
            // The ties test is repeated because the block may have been entered only for a missing
            // company.
            if (c.Profile.Ties.Count == 0 && !c.Profile.TiesChecked && world.Institutions is { Count: > 0 })
                c.Profile = WithTies(c.Profile, factory.PickTies(archetype, c.HomeIcao, c.Profile));
        }
    }

    /// <summary>
    /// Draws a client's <see cref="ClientStyles"/> once, while styles are enabled and the client has
    /// an id.
    /// </summary>
    public static void DrawStyles(ClientWorld world, Client c)
    {
        // Runs once per client: existing styles, disabled styles or an empty id all leave the
        // profile untouched.
        if (!world.Options.Styles.Enabled || c.Profile.Styles != null || c.Id == Guid.Empty)
            return;
        var drawn = Copy(c.Profile);
        // The styles and the motive factors are written into the same copy, so both appear
        // together or neither does.
        drawn.Styles = ClientStyles.Draw(c, world.CentringArchetypes, world.Options.Styles, world.Traits, world.Money);
        drawn.MotiveFactors = ClientStyles.MotiveFactors(c, world.Options.Styles);
        c.Profile = drawn;
    }

    /// <summary>
    /// Draws a client's abroad holiday once: with AbroadPercent chance, one more holiday place from
    /// the zone's abroad pool filtered to the client's country, a duplicate never kept. Inert while
    /// the option is off; a group booker or a zone with no matching place draws nothing.
    /// </summary>
    public static void DrawAbroad(ClientWorld world, Client c)
    {
        // Group bookers and clients with an empty id are skipped without setting CultureChecked,
        // so they are reconsidered on every call.
        if (world.CultureOptions is not { AbroadOn: true } || c.Profile.CultureChecked || c.Id == Guid.Empty || c.Profile.BooksForGroup)
            return;
        var drawn = Copy(c.Profile);
        drawn.CultureChecked = true; // the zone (a file that changes) doesn't get to roll these again
        // With an unknown home airport the country is empty, so only pools with no country list,
        // or one listing an empty name, qualify.
        var country = world.Airports.TryGetValue(c.HomeIcao, out var home) ? home.Country : "";
        if (world.ZoneOf(c.HomeIcao) is { } zone)
        {
            var rng = LivesRoll.Of(c.Id, "culture:abroad");
            // Each pool's weight is split evenly across its places. For example, weight 6 over 3
            // places gives 2 each; Max(1, …) keeps the divisor from being zero.
            var candidates = zone.Abroad
                .Where(p => (p.Countries == null) || p.Countries.Count == 0 || p.Countries.Contains(country, StringComparer.OrdinalIgnoreCase))
                .SelectMany(p => p.Places.Select(i => (i, p.Weight / Math.Max(1, p.Places.Count))))
                .Where(x => x.i != c.HomeIcao && world.Airports.ContainsKey(x.i)
                    && !drawn.HolidayIcaos.Contains(x.i)).ToList();
            // The abroad chance is rolled only when some candidate exists. The pick is appended to
            // a new list, so at most one abroad holiday is added.
            if (candidates.Count > 0 && rng.NextDouble() * 100 < world.CultureOptions.AbroadPercent)
                drawn.HolidayIcaos = [.. drawn.HolidayIcaos, candidates[LivesRoll.Weighted(rng, candidates.Select(x => x.Item2).ToArray())].Item1];
        }
        // The copy is stored even when nothing was drawn, so the checked flag persists and the
        // zone never rerolls this client.
        c.Profile = drawn;
    }

    /// <summary>
    /// Draws a client's household once, for a world whose lives options ask for it; names come from
    /// the home region's name pools, with a fixed fallback when a pool is empty.
    /// </summary>
    public static void DrawHousehold(ClientWorld world, Client c)
    {
        // Runs once per client, and only when the world's lives options have households turned on.
        if (c.Household != null || world.Lives is not { HouseholdOn: true } lives)
            return;
        c.Household = ClientHousehold.Draw(c, lives.Household, r =>
        {
            // Passes 15 in the position where Create passes the configured foreign-name percent,
            // using the household's own roll.
            var pool = world.Names.PoolFor(c.HomeIcao, r, 15);
            // Either pool list being empty yields a fixed fallback first and last name instead of
            // indexing into an empty list.
            return pool.First.Count is > 0 and var fc && pool.Last.Count > 0
                ? (pool.First[r.Next(fc)], pool.Last[r.Next(pool.Last.Count)])
                : ("Alex", "Morgan");
        });
    }

    // Copy-with-replace: a deep copy keeps every other profile field unchanged.
    private static ClientProfile WithInterests(ClientProfile p, List<string> interests)
    {
        // Setting InterestsChecked alongside the list keeps EnrichMissing from redrawing an empty
        // result.
        var copy = Copy(p);
        copy.Interests = interests;
        copy.InterestsChecked = true;
        return copy;
    }

    private static ClientProfile WithTies(ClientProfile p, List<InstitutionTie> ties)
    {
        // TiesChecked is set even for an empty list, so a client that drew no ties is not retried.
        var copy = Copy(p);
        copy.Ties = ties;
        copy.TiesChecked = true;
        return copy;
    }

    // Same copy-with-replace as WithTies.
    private static ClientProfile WithGroup(ClientProfile p, bool booksForGroup)
    {
        // Only the group flag changes; the checked flags and places carry over through the copy.
        var copy = Copy(p);
        copy.BooksForGroup = booksForGroup;
        return copy;
    }

    /// <summary>A deep copy of a profile (incl. its second homes), for new enrichment/seasonal data.</summary>
    public static ClientProfile CopyOf(ClientProfile p) => Copy(p);

    // The one deep-copy mechanism (System.Text.Json): a field added to ClientProfile can never
    // silently drop out of a copy.
    internal static ClientProfile Copy(ClientProfile p)
        => JsonSerializer.Deserialize<ClientProfile>(JsonSerializer.Serialize(p))!;

    /// <summary>
    /// A company name not in the taken set: keeps the first draw unless taken, and re-draws
    /// (up to <see cref="MaxNameTries"/>) — so the stream is unchanged until a real collision.
    /// </summary>
    private string FreeCompanyName(string industry, string last, bool hasCompany, IReadOnlySet<string>? taken)
    {
        // The first draw is kept unless taken, then up to 49 re-draws follow. After that a taken
        // name is returned as is.
        var name = CompanyName(industry, last, hasCompany);
        for (var attempt = 1; taken != null && taken.Contains(name) && attempt < MaxNameTries; attempt++)
            name = CompanyName(industry, last, hasCompany);
        return name;
    }

    private string CompanyName(string industry, string last, bool hasCompany)
    {
        var p = world.Names;
        // A client without a company gets a family business name from the family patterns, where
        // there are any.
        if (!hasCompany && p.FamilyPatterns is { Count: > 0 })
            return Pick(p.FamilyPatterns).Replace("{last}", last);
        // Industry-specific suffixes win when that industry has a non-empty list; otherwise the
        // general suffix list is used.
        var suffixes = p.IndustrySuffixes != null && p.IndustrySuffixes.TryGetValue(industry, out var a) && a.Count > 0 ? a : p.CompanySuffixes;
        var patterns = p.CompanyPatterns;
        // Without configured patterns the name is just a prefix and a suffix, which consumes no
        // pattern draw.
        var pattern = patterns is { Count: > 0 } ? Pick(patterns) : "{prefix} {suffix}";
        // A second, different family name is drawn even when the pattern doesn't use it, so it
        // always costs a draw. When only one last name exists, the client's own name is reused.
        var last2 = p.LastNames.Count > 1 ? Pick(p.LastNames.Where(x => x != last).ToList()) : last; // "{last2}" is replaced before "{last}", which would otherwise break it
        return pattern
            .Replace("{prefix}", Pick(p.CompanyPrefixes))
            .Replace("{last2}", last2)
            .Replace("{last}", last)
            .Replace("{suffix}", Pick(suffixes));
    }

    /// <summary>
    /// Picks a number of institution ties within the archetype's tie count: only kinds the archetype
    /// knows, only institutions at known airports, at most one tie per institution; a failed roll
    /// ends the draw short after three tries per wanted tie.
    /// </summary>
    private List<InstitutionTie> PickTies(ClientArchetype a, string homeIcao, ClientProfile profile)
    {
        // No institutions, no tie kinds, or a Count that isn't exactly two numbers yields no ties
        // and consumes no draws.
        if (world.Institutions is not { Count: > 0 } || a.Ties.Kinds.Count == 0 || a.Ties.Count is not [var lo, var hi])
            return [];
        // The places a client has a claim to: meetings, company HQ, holidays, second homes, home.
        var places = new HashSet<string>(
            (profile.MeetingIcaos.Append(profile.HqIcao ?? ""))
            .Concat(profile.HolidayIcaos).Concat(profile.SecondHomes.Select(h => h.Icao)).Append(homeIcao)
            .Where(i => i.Length > 0));
        // The target is uniform in lo..hi inclusive; an hi below lo collapses to exactly lo. For
        // example, [1, 3] gives 1, 2 or 3.
        var target = random.Next(lo, Math.Max(lo, hi) + 1);
        var ties = new List<InstitutionTie>();
        var index = InstitutionIndex.Of(world.Institutions);
        // Three tries are allowed per wanted tie, so a target of 2 stops after at most 6 tries
        // even if some come up empty.
        for (var tries = 0; tries < target * 3 && ties.Count < target; tries++)
        {
            var (kind, kindRules) = PickWeighted(a.Ties.Kinds.Select(kv => ((kv.Key, kv.Value), kv.Value.Weight)));
            // Excludes institutions already tied, which gives at most one tie per institution, and
            // those at unknown airports.
            var candidates = index.OfKind(kind).Where(x => world.Airports.ContainsKey(x.AirportIcao) && ties.All(t => t.Id != x.Id)).ToList();
            // Institutions at the client's own places first (60%); otherwise the nearby ones,
            // optionally weighted toward the client's own city.
            var inPlace = candidates.Where(x => places.Contains(x.AirportIcao)).ToList();
            var byPref = NearbyInstitutions(candidates, homeIcao);
            // The 60% roll happens only when some candidate is at one of the client's places, so
            // clients without such a candidate skip that draw.
            var placesRoll = inPlace.Count > 0 && Chance(60);
            var drawn = placesRoll ? inPlace : byPref.Count > 0 ? byPref : [];
            // A kind with no roles adds nothing but still uses up a try.
            if (drawn.Count > 0 && kindRules.Roles.Count > 0)
            {
                // The city-weighted draw applies only to the nearby route with TieCityFirst on.
                // In-place picks stay uniform.
                var chosen = !placesRoll && world.Options.TieCityFirst ? ByCity(drawn, homeIcao) : Pick(drawn);
                ties.Add(new InstitutionTie { Id = chosen.Id, Role = Pick(kindRules.Roles) });
            }
        }
        return ties;
    }

    /// <summary>
    /// One institution out of <paramref name="pool"/> by city: each city's weight is the square root
    /// of its institution count times a distance falloff from home. An unknown home airport falls
    /// back to a uniform draw.
    /// </summary>
    private Institution ByCity(List<Institution> pool, string homeIcao)
    {
        if (!world.Airports.TryGetValue(homeIcao, out var home))
            return Pick(pool);
        // The locality is the institution's airport city when the data carries one; without it,
        // country + the city label.
        string Locality(Institution x) => world.CityOfAirport == null
            ? x.Country + "|" + x.City
            : world.CityOfAirport.TryGetValue(x.AirportIcao, out var city) ? city : "field:" + x.AirportIcao;
        // Distances are scaled by the configured nautical miles, or by 300 when that is unset or
        // not positive.
        var scale = world.Options.TieCityScaleNm > 0 ? world.Options.TieCityScaleNm : 300;
        // Each locality's distance is its nearest member's distance from home. Groups with no
        // known airport get MaxValue and are dropped.
        var choices = pool.GroupBy(Locality)
            .Select(g => (members: g.ToList(), nm: g.Min(x => world.Airports.TryGetValue(x.AirportIcao, out var ap)
                ? GeoMath.DistanceNm(home.Latitude, home.Longitude, ap.Latitude, ap.Longitude) : double.MaxValue)))
            .Where(c => c.nm < double.MaxValue)
            // Proximity first, count only as a dampener.
            .Select(c => (c.members, wt: Math.Sqrt(c.members.Count) / (1 + Math.Pow(c.nm / scale, 2))))
            .ToList();
        // A locality is drawn by weight, then one of its members uniformly; if nothing is left,
        // the draw is uniform over the pool.
        return choices.Count == 0 ? Pick(pool) : Pick(PickWeighted(choices.Select(c => (c.members, c.wt))));
    }

    /// <summary>
    /// The subset of <paramref name="candidates"/> whose airport is within <c>PlaceMaxNm</c> of the
    /// client's home airport. <c>PlaceMaxNm &lt;= 0</c> means no cap; an unknown home airport keeps
    /// the full candidate list.
    /// </summary>
    private List<Institution> NearbyInstitutions(List<Institution> candidates, string homeIcao)
    {
        if (!world.Airports.TryGetValue(homeIcao, out var home))
            return candidates;
        // A non-positive cap becomes MaxValue, so every candidate at a known airport passes.
        var maxNm = world.Options.PlaceMaxNm <= 0 ? double.MaxValue : world.Options.PlaceMaxNm;
        return candidates.Where(x => world.Airports.TryGetValue(x.AirportIcao, out var ap)
                && GeoMath.DistanceNm(home.Latitude, home.Longitude, ap.Latitude, ap.Longitude) <= maxNm)
            .ToList();
    }

    /// <summary>
    /// Up to <paramref name="count"/> team keys for a client's favourites: 80% of the time from the
    /// teams within <c>LocalTeamMaxNm</c> of home (when there are any), otherwise from every team
    /// within <c>PlaceMaxNm</c> (no cap when it is not set). None for an unknown home airport.
    /// </summary>
    private List<string> PickTeams(string homeIcao, int count)
    {
        if (!world.Airports.TryGetValue(homeIcao, out var home))
            return [];
        // Teams at unknown airports are dropped before any distance is measured.
        var inReach = world.Teams.Where(t => world.Airports.ContainsKey(t.AirportIcao))
            .Select(t => (t, nm: GeoMath.DistanceNm(home.Latitude, home.Longitude,
                world.Airports[t.AirportIcao].Latitude, world.Airports[t.AirportIcao].Longitude)))
            .ToList();
        var local = inReach.Where(x => x.nm <= world.Options.LocalTeamMaxNm).Select(x => x.t).ToList();
        // The broad pool ignores LocalTeamMaxNm and is capped only by PlaceMaxNm, so it includes
        // the local teams too.
        var broad = inReach.Where(x => world.Options.PlaceMaxNm <= 0 || x.nm <= world.Options.PlaceMaxNm).Select(x => x.t).ToList();
        // The 80% roll is made only when local teams exist, so clients without them consume no
        // draw here.
        var pool = local.Count > 0 && Chance(80) ? local : broad;
        // Fewer teams than requested come back when the pool is small, and none when it is empty.
        return PickDistinct(pool, count).Select(t => t.Key).ToList();
    }

    /// <summary>
    /// One more seasonal home for a client — the same weighted sample the primary uses, leaning
    /// toward the client's leisure interests when a client is given. Remote places and those in
    /// <paramref name="except"/> are skipped; null when no place has a positive weight.
    /// </summary>
    public SeasonalHome? PickSecondHome(string homeIcao, IReadOnlyCollection<string> except, Client? client = null)
    {
        // Remote places, the home airport and every Icao in except are removed before Nearby
        // narrows by distance.
        var places = Nearby(world.Curated
            .Where(d => d.TripTypes.Contains(TripType.Leisure) && d.Icao != homeIcao && !except.Contains(d.Icao)
                && !d.Remote),
            homeIcao).ToList();
        // This also returns null for an empty list, since All over no elements is true.
        if (places.All(d => d.Weight <= 0))
            return null;
        // Without a client no lean is applied, and the raw destination weights decide the draw.
        var lean = client == null ? null : LeisureInterests.For(world, client);
        var weights = lean != null ? LeisureInterests.MakingWeights(lean, places, d => d.Weight)
            : places.Select(d => d.Weight).ToList();
        var pick = PickWeighted(places.Select((d, i) => (d, weights[i])));
        var months = pick.SeasonMonths.Count > 0 ? pick.SeasonMonths.ToList()
            : (Chance(50) ? Summer : Winter).ToList(); // never-closed home: a summer or winter place
        return new SeasonalHome { Icao = pick.Icao, Months = months };
    }

    /// <summary>
    /// When nothing lies within PlaceMaxNm, the full list is returned rather than an empty one, so
    /// distant places still remain drawable.
    /// </summary>
    private List<DestinationAirport> Nearby(IEnumerable<DestinationAirport> places, string homeIcao)
    {
        var pool = places.ToList();
        if (world.Options.PlaceMaxNm <= 0 || !world.Airports.TryGetValue(homeIcao, out var home))
            return pool;
        var nearby = pool.Where(d => GeoMath.DistanceNm(home.Latitude, home.Longitude, d.Latitude, d.Longitude) <= world.Options.PlaceMaxNm).ToList();
        return nearby.Count > 0 ? nearby : pool;
    }

    // A uniform value in a [min, max] pair; the fallback when the pair is missing.
    private double Range(double[]? r, double fallback)
        => r is [var min, var max] ? min + random.NextDouble() * (max - min) : fallback;

    /// <summary>
    /// A percent of 0 never passes and one of 100 or more always does, because NextDouble stays
    /// below 1. Each call consumes one draw either way.
    /// </summary>
    private bool Chance(double percent) => random.NextDouble() * 100 < percent;

    // Deterministic pass-through helpers (list order + seed decide the result).
    private T Pick<T>(IReadOnlyList<T> items) => items[random.Next(items.Count)];

    /// <summary><paramref name="count"/> distinct items, seeded (a shuffle is the draw).</summary>
    private List<T> PickDistinct<T>(IReadOnlyList<T> items, int count)
        => items.OrderBy(_ => random.Next()).Take(Math.Min(count, items.Count)).ToList();
    /// <summary>
    /// Weighted draws go through the same factory stream, so they count toward the seeded order
    /// like every other helper.
    /// </summary>
    private T PickWeighted<T>(IEnumerable<(T item, double weight)> items) => WeightedPick.Pick(random, items);

    /// <summary>
    /// The fallback season for homes whose destination lists no months.
    /// </summary>
    private static readonly int[] Summer = [6, 7, 8];
    /// <summary>
    /// The other fallback season, chosen on the same coin flip as the summer months.
    /// </summary>
    private static readonly int[] Winter = [12, 1, 2, 3];
}
