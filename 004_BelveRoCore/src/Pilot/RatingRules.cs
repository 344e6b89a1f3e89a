/*
 * Turns the aircraft-ratings CSV into requirement rows and answers every licence question from
 * them. One mapping from a row to a rating code underlies flying rights, standings, offers and the
 * gap checker. A standing from StandingFor is meant to be turned into sentences by StandingNotes
 * with the same booking. Offers price ME at a flat step and each family at its cheapest class, and
 * CheckrideBlockers weighs an offer against licence and cash. A logged flight is graded against a
 * rating, and the sim's model string is resolved to a type code.
 */
using System.Text.RegularExpressions;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Pilot;

/// <summary>
/// Ratings, written down once (backlog 0019): who teaches which rating, which
/// type-rating family a type needs, who may fly it, what a checkride costs and
/// what counts as a passed one. The World teaches the same rules the CLI prints
/// from these answers.
/// </summary>
public static partial class RatingRules
{
    /// <summary>
    /// The note for a type with no MSFS 2024 model: no checkride can be flown in it,
    /// though AI crews still fly it.
    /// </summary>
    public const string NoCheckrideNote = "No MSFS 2024 model yet: no checkride, but AI crews fly it.";

    /// <summary>
    /// The requirement rows (backlog 0038, 0042): per canonical jetcard name, the rating family it
    /// needs (empty on TypeRating for the single-engine classes' licences), the engine count, the
    /// model it flies as in MSFS 2024. It rides next to types.csv and the schools: the row and the
    /// type evolve together, and the gap report reads both together.
    /// </summary>
    public static IReadOnlyList<AircraftRatingInfo> Parse(TextReader reader)
    {
        var data = CsvTable.Read(reader, "Aircraft ratings CSV");
        // ToList parses every row eagerly, so a bad row throws while the table is loaded, not
        // later when the list is read.
        return data.Rows.Select(r =>
        {
            if (!EnumNames.TryParse<Powerplant>(r.Required("Powerplant"), out var powerplant))
                throw new FormatException($"Aircraft ratings CSV line {r.Line}: Powerplant must be Piston, Turboprop or Jet.");
            // Zero or negative counts are rejected because the rules elsewhere read 1 as
            // single-engine and anything above as multi-engine.
            if (!int.TryParse(r.Required("Engines"), out var engines) || engines <= 0)
                throw new FormatException($"Aircraft ratings CSV line {r.Line}: Engines must be a positive number.");
            // An empty cell becomes a null TypeRating below, which puts the type on a class
            // licence (SEP, SET or ME) instead of a family.
            var rating = r.Get("TypeRating");
            SimModel sim;
            // A missing Msfs2024 column means SimModel.Unknown. A parse failure is rethrown with
            // the row's line number in front of its message.
            try { sim = r.Has("Msfs2024") ? SimModels.Parse(r.Get("Msfs2024")) : SimModel.Unknown; }
            catch (FormatException e) { throw new FormatException($"Aircraft ratings CSV line {r.Line}: {e.Message}"); }
            // Both a missing column and an empty cell end up as a null model name.
            var model = r.Has("Msfs2024Model") ? r.Get("Msfs2024Model") : "";
            return new AircraftRatingInfo(r.Required("JetCardName"), powerplant, engines,
                rating.Length == 0 ? null : rating, sim, model.Length == 0 ? null : model);
        }).ToList();
    }

    /// <summary>The rating a type is flown under: its own family, else multi-engine, else single-engine piston or turbine.</summary>
    public static string Required(AircraftRatingInfo info) =>
        info.TypeRating ?? (info.Engines > 1 ? "ME"
            : info.Powerplant == Powerplant.Piston ? "SEP" : "SET");

    /// <summary>May the pilot fly this type from what their licence shows (a family held, plus ME for a multi-engine type)?</summary>
    public static bool CanFly(IReadOnlySet<string> held, AircraftRatingInfo info) =>
        held.Contains(Required(info)) && (info.Engines == 1 || info.TypeRating == null || held.Contains("ME"));

    /// <summary>
    /// The flight log shown as a licence (backlog 0029, 0031): every known type flown, with how many
    /// flights and the airborne active hours, ordered by class, then type.
    /// </summary>
    public static IReadOnlyList<LogbookLine> Logbook(
        IEnumerable<FlightLog> flights, IReadOnlyDictionary<string, AircraftType> types) =>
        flights.Where(f => types.ContainsKey(f.AircraftTypeName))
            .GroupBy(f => f.AircraftTypeName)
            .Select(g => new LogbookLine(g.Key, types[g.Key].Class, g.Count(), Math.Round(
                g.Sum(f => BelveRo.Core.Economy.FlightCosts.AirborneActiveHours(f, f.LandingUtc!.Value)), 1)))
            .OrderBy(l => l.Class).ThenBy(l => l.TypeName).ToList();

    /// <summary>The ratings the pilot could book next: ME, then each family at its cheapest, with what that checkride costs.</summary>
    public static IReadOnlyList<RatingOffer> Offers(
        IReadOnlySet<string> held, IReadOnlyList<AircraftRatingInfo> infos,
        IReadOnlyDictionary<string, AircraftType> types, RatingOptions options)
    {
        // ME is always the first offer, never itself needs ME, and lists only twins with no
        // family, since a family twin is checked under its own family.
        var offers = new List<RatingOffer>
        {
            new("ME", RatingCodes.Describe("ME"), options.MultiEngine.FeeUsd, false,
                held.Contains("ME"),
                infos.Where(i => i.Engines > 1 && i.TypeRating == null).Select(i => i.TypeName).ToList()),
        };
        // The family's cheapest checkride: its smallest boardable type's class rate (min, not max,
        // so the cheapest fleet aircraft's licence wins where a family spans classes; backlog 0042).
        foreach (var group in infos.Where(i => i.TypeRating != null && types.ContainsKey(i.TypeName)).GroupBy(i => i.TypeRating!))
        {
            // Entries absent from types were filtered out above, so this lookup cannot miss. The
            // family takes the lowest class in the class ordering.
            var cheapest = group.Select(i => types[i.TypeName].Class).Min();
            // A class with no configured step falls back to a new RatingStep. The gap checker
            // reports any offer whose fee comes out at zero or less.
            var step = options.TypeRatingByClass.GetValueOrDefault(ClassProfiles.RateKey(cheapest)) ?? new RatingStep();
            // A single twin in a family makes ME a prerequisite for that family's whole checkride,
            // even for its single-engine members.
            offers.Add(new RatingOffer(group.Key, RatingCodes.Describe(group.Key), step.FeeUsd, group.Any(i => i.Engines > 1),
                held.Contains(group.Key), group.Select(i => i.TypeName).ToList()));
        }
        return offers;
    }

    /// <summary>How a flown type's licence stands: its family, and what is missing first (ME before a multi-engine type).</summary>
    public static TypeStanding StandingFor(AircraftRatingInfo info, IReadOnlySet<string> held, string? bookedRating)
    {
        // For a class-licence type the family is SEP, SET or ME itself, so every later comparison
        // against family works for both kinds of type.
        var family = Required(info);
        if (CanFly(held, info)) return new TypeStanding(family, RatingStanding.Held, Array.Empty<string>(), false);
        // Only a family twin can lack ME first. For a class twin, Required is already ME, so a
        // missing ME shows up as the family itself.
        var first = info.Engines > 1 && info.TypeRating != null && !held.Contains("ME")
            ? new[] { "ME" } : (IReadOnlyList<string>)Array.Empty<string>();
        // Booked wins over NeedsFirst. For example, a family twin whose family is booked while ME
        // is unheld reports Booked, carrying ME in First.
        if (bookedRating == family && !held.Contains(family)) return new TypeStanding(family, RatingStanding.Booked, first, false);
        // RatingHeld lets the notes tell the two NeedsFirst cases apart. With the family held but
        // ME missing, the result is NeedsFirst with RatingHeld true.
        return new TypeStanding(family, first.Count > 0 ? RatingStanding.NeedsFirst : RatingStanding.Ready, first, held.Contains(family));
    }

    /// <summary>The user-facing phrasing of a standing, the way both clients show it (backlog 0019).</summary>
    public static IReadOnlyList<string> StandingNotes(
        TypeStanding standing, bool sandbox, bool fromTheStart, (string Rating, string Time)? booked,
        int schools, bool flown = true, bool anywhere = false)
    {
        // Sandbox returns a single note and skips every other branch, including the
        // one-booking-at-a-time note.
        if (sandbox) return new[] { "Sandbox company: every rating is held." };
        var notes = new List<string>();
        var phrase = RatingCodes.Phrase(standing.Rating);
        // StandingFor puts at most one code (ME) in First, so this usually yields one phrase. The
        // joiner only matters for longer lists.
        var first = string.Join(" and the ", standing.First.Select(RatingCodes.Phrase));
        // True when the pending booking is the prerequisite itself, which changes the NeedsFirst
        // wording and suppresses the closing booking note.
        var bookedHere = booked is { } b && standing.First.Contains(b.Rating);
        switch (standing.Standing)
        {
            case RatingStanding.Held:
                notes.Add(fromTheStart ? $"You hold the {phrase}, as every career pilot does from the start: no school needed."
                    : $"You hold the {phrase}: you can fly it.");
                break;
            case RatingStanding.Booked:
                // The time is appended only when the booked slot carries a non-empty Time.
                notes.Add($"Your checkride for it is booked{(booked is { Time.Length: > 0 } slot ? $" at {slot.Time}" : "")}: fly it from the Trip page's Flight step.");
                break;
            case RatingStanding.NeedsFirst:
                if (standing.RatingHeld)
                    notes.Add($"You hold the {phrase}; the {first} comes first, then you can fly it.");
                else if (bookedHere)
                    notes.Add($"Your {first} checkride is booked{(booked is { Time.Length: > 0 } firstSlot ? $" at {firstSlot.Time}" : "")}: this one comes after.");
                else
                    notes.Add($"First the {first}: every local school teaches it. This checkride comes after.");
                break;
            default:
                // The checks run in order: no school, then no sim model, then whether the
                // checkride can be flown anywhere. So a type with no school never gets
                // NoCheckrideNote here.
                notes.Add(schools == 0 ? "No school teaches it yet."
                    : !flown ? NoCheckrideNote
                    : anywhere ? "Not held yet: sign up at one of its schools. Fly it there, or where your aircraft is."
                    : "Not held yet: sign up in person at one of its schools, then fly the checkride there.");
                break;
        }
        // A type with no model yet still says so when another rating comes first (backlog 0042).
        if (!flown && schools > 0 && standing.Standing == RatingStanding.NeedsFirst && !standing.RatingHeld)
            notes.Add(NoCheckrideNote);
        // Says a different checkride is pending, unless the type is already flyable or the booking
        // was already described as its prerequisite.
        if (booked is { Rating: var bookedRating } && bookedRating != standing.Rating && standing.Standing != RatingStanding.Held && !bookedHere)
            notes.Add($"You have a checkride booked for the {RatingCodes.Phrase(bookedRating)}: one at a time.");
        return notes;
    }

    /// <summary>Why the pilot cannot book this rating now (empty when they can): already held, ME first, cash short.</summary>
    public static IReadOnlyList<string> CheckrideBlockers(RatingOffer offer, IReadOnlySet<string> held, decimal cash)
    {
        var blockers = new List<string>();
        // The checks accumulate instead of stopping at the first, so every reason shows. Cash
        // equal to the fee is enough.
        if (offer.Held) blockers.Add("You already hold this rating.");
        if (offer.NeedsMultiEngine && !held.Contains("ME")) blockers.Add("Needs the multi-engine rating first.");
        if (cash < offer.FeeUsd) blockers.Add($"The course costs {Economy.Usd.Text(offer.FeeUsd)}; you have {Economy.Usd.Text(cash)}.");
        return blockers;
    }

    /// <summary>
    /// Is the flight a passed checkride for <paramref name="rating"/> in <paramref name="flown"/>? The
    /// aircraft must be one the rating covers and the flight valid; time in the air and touchdown
    /// vertical speed are checked on top. <paramref name="flownName"/>, when given, names the aircraft
    /// in the messages.
    /// </summary>
    public static CheckrideResult EvaluateCheckride(string rating, FlightLog flight, AircraftRatingInfo? flown, CheckrideOptions options, string? flownName = null)
    {
        // An unknown aircraft fails before the rating is even looked at.
        if (flown is null) return new CheckrideResult(false, "The aircraft loaded in the sim isn't one the app knows, so it can't count as a checkride.");
        var aircraft = flownName ?? flown.TypeName;
        // ME needs a twin with no family, and a family needs an exact family match. For example,
        // rating ME flown in a family twin gives the second message.
        if (!(rating == "ME" ? flown.Engines > 1 && flown.TypeRating == null : flown.TypeRating == rating))
            return new CheckrideResult(false, rating != "ME"
                ? $"The {aircraft} isn't covered by the {RatingCodes.Phrase(rating)}."
                : flown.Engines > 1 ? $"The {aircraft} needs a type rating of its own; the multi-engine checkride is flown in a twin that doesn't."
                : $"The {aircraft} has one engine; the multi-engine checkride needs a twin.");
        // An abort gets its own friendlier message. Any other non-valid outcome is reported with
        // its void reason.
        if (flight.Outcome == FlightOutcome.Aborted) return new CheckrideResult(false, "Aborted before touchdown, so it doesn't count. Fly it again whenever you're ready.");
        if (flight.Outcome != FlightOutcome.Valid) return new CheckrideResult(false, $"The flight was voided: {flight.VoidReason}.");
        if (flight.TakeoffUtc is not { } takeoff || flight.LandingUtc is not { } landing)
            return new CheckrideResult(false, "The flight didn't take off and land.");
        // Air time runs from takeoff to landing. With MinAirMinutes 30 and 28.6 minutes flown this
        // fails, and the :0 format shows "this was 29".
        if ((landing - takeoff).TotalMinutes < options.MinAirMinutes)
            return new CheckrideResult(false, $"The checkride needs at least {options.MinAirMinutes:0} minutes in the air; this was {(landing - takeoff).TotalMinutes:0}.");
        // A missing touchdown speed is not checked. The sign is ignored, and a speed exactly at
        // the limit passes.
        if (flight.TouchdownVerticalSpeedFpm is { } vs && Math.Abs(vs) > options.MaxTouchdownFpm)
            return new CheckrideResult(false, $"Touchdown at {Math.Abs(vs):0} fpm is harder than the {options.MaxTouchdownFpm:0} fpm limit.");
        return new CheckrideResult(true, $"Checkride passed in the {aircraft}: {RatingCodes.Phrase(rating)} added to your licence.");
    }

    /// <summary>
    /// Resolves the ATC model string the sim reports to an ICAO type code: the code after
    /// AC_MODEL, else a bare code of 2-4 letters and digits (with or without a "$$:" prefix);
    /// null when neither fits.
    /// </summary>
    public static string? IcaoFromAtcModel(string? atcModel)
    {
        if (string.IsNullOrWhiteSpace(atcModel)) return null;

        // "ATCModel <company> AC_MODEL<ICAO>..." or "AC_MODEL...".
        var match = AtcModel().Match(atcModel);
        // The match may sit anywhere in the string. For example, "AC_MODEL_B738.0.text" captures
        // B738 because a dot follows the code.
        if (match.Success) return match.Groups[1].Value.ToUpperInvariant();

        // A bare ICAO type string: 2-4 letters and digits, prefixed ("$$:") or not ("A320").
        var bare = atcModel.Trim().ToUpperInvariant();
        // The prefix is stripped after uppercasing, so it is found whatever the input's case.
        if (bare.StartsWith("$$:", StringComparison.Ordinal)) bare = bare[3..];
        // For example, " a320 " gives A320, while a five-character string gives null.
        // char.IsLetterOrDigit also accepts non-ASCII letters, unlike the regex.
        return bare.Length is >= 2 and <= 4 && bare.All(char.IsLetterOrDigit) ? bare : null;
    }

    /// <summary>
    /// An optional underscore or space follows AC_MODEL, then 2-4 ASCII letters or digits that must
    /// end at a dot or at the end of the string.
    /// </summary>
    [GeneratedRegex(@"AC_MODEL[_ ]?([A-Za-z0-9]{2,4})(?:\.|$)")]
    private static partial Regex AtcModel();
}
