/*
 * Builds the list of courses a pilot could be sent on, says why training is blocked, and applies a
 * finished course to the pilot record. Offers merges rating courses from RatingRules with one
 * skill step per configured skill course, then sorts them. Rating courses for aircraft the fleet
 * flies come first, skill courses next and other ratings last, with ties ordered by fee. Blockers
 * and Complete work on their own, so a caller checks Blockers before booking and calls Complete
 * once the course ends.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Core.Crew;

/// <summary>One course the office can send a straight-stick pilot to.</summary>
public sealed record CourseOffer(CourseKind Kind, string Code, string Name, decimal FeeUsd, int Days, IReadOnlyList<string> Opens);

/// <summary>
/// The training office's catalogue: which ratings a pilot could be sent for and what the schools would
/// charge for standing skills. Pure — given who the pilot is, what the fleet flies and the office's
/// options, it says what's on offer.
/// </summary>
public static class CrewTrainingRules
{
    /// <summary>
    /// The enum name is both the lookup key into the training options' course table and the skill
    /// label shown in a course name, so renaming an enum member also changes which configured
    /// course it finds.
    /// </summary>
    public static string Key(CourseKind kind) => kind.ToString();

    /// <summary>A pilot's standing in a skill dimension, on the game's 1 to 5 scale (3 = competent).
    /// Anything that isn't a skill reads as 0.</summary>
    public static int Level(CrewMember c, CourseKind kind) => kind switch
    {
        CourseKind.Handling => c.Handling,
        CourseKind.Systems => c.Discipline,
        CourseKind.Service => c.Service,
        _ => 0,
    };

    /// <summary>
    /// Everything the office offers this pilot. <paramref name="ratings"/> is the catalogue of rating
    /// fees; <paramref name="infos"/>/<paramref name="types"/> what each rating opens; <paramref name="o"/>
    /// the skill fees and days; <paramref name="fleetTypes"/> what the charter flies, which moves a
    /// rating for the fleet to the top of the list.
    /// </summary>
    public static IReadOnlyList<CourseOffer> Offers(CrewMember c, IReadOnlyList<AircraftRatingInfo> infos,
        IReadOnlyDictionary<string, AircraftType> types, RatingOptions ratings, CrewTrainingOptions o,
        IReadOnlySet<string> fleetTypes)
    {
        // The held ratings are read once here and are used both to skip courses that need a
        // multi-engine rating and by RatingRules when it builds the offers.
        var current = CrewRules.Ratings(c.Ratings);
        var list = new List<CourseOffer>();

        foreach (var r in RatingRules.Offers(current, infos, types, ratings).Where(r => !r.Held))
        {
            // A rating that needs multi-engine is left off entirely until the pilot holds ME,
            // rather than being listed as something the pilot can't take yet.
            if (r.NeedsMultiEngine && !current.Contains("ME"))
            {
                continue;
            }

            // ME has its own fixed length; every other rating's length comes from the aircraft
            // types it opens.
            var days = r.Code == "ME" ? o.MultiEngineDays : TypeRatingDays(r.Types, types, o);
            list.Add(new CourseOffer(CourseKind.Rating, r.Code, r.Code == "ME" ? "Multi-engine rating" : r.Code + " type rating", r.FeeUsd, days, r.Types));
        }

        foreach (var kind in new[] { CourseKind.Handling, CourseKind.Systems, CourseKind.Service })
        {
            if (!o.Courses.TryGetValue(Key(kind), out var course))
            {
                continue;
            }

            // A 0 skill reads as 3, and any value outside 1 to 5 is pulled back into that range,
            // so a pilot with no recorded skill is offered the 3 to 4 step.
            var level = Math.Clamp(Level(c, kind) == 0 ? 3 : Level(c, kind), 1, 5);
            // A pilot already at 5 has no step left, so no course is offered for that skill.
            if (level >= 5)
            {
                continue;
            }

            // `feeByStep` is the fee charged to move at that level, the last one the rest.
            if (course.FeeByStep.Length == 0)
            {
                continue;
            }

            // The fee list is read by current level and anything past its end uses the last fee:
            // with two fees and a level of 4, the index is min(3, 1) = 1, so the second fee.
            var fee = course.FeeByStep[Math.Min(level - 1, course.FeeByStep.Length - 1)];
            list.Add(new CourseOffer(kind, Key(kind), $"{course.Name}: {Key(kind)} {level} to {level + 1}", fee, course.Days, []));
        }

        // Rating courses that open a fleet type sort as 0, skill courses as 1 and other ratings as
        // 2, and the fee breaks ties within each group.
        return list.OrderBy(x => x.Kind == CourseKind.Rating && x.Opens.Any(fleetTypes.Contains) ? 0 : x.Kind == CourseKind.Rating ? 2 : 1)
            .ThenBy(x => x.FeeUsd).ToList();
    }

    /// <summary>Days to a family's type rating: the rate for the lowest aircraft class among its known
    /// types; with none known, the longest configured rate (14 if none is set).</summary>
    public static int TypeRatingDays(IReadOnlyList<string> family, IReadOnlyDictionary<string, AircraftType> types, CrewTrainingOptions o)
    {
        // Type codes that aren't in the aircraft table are skipped, so only known types decide the
        // length.
        var known = family.Where(types.ContainsKey).Select(t => types[t].Class).ToList();
        // The lowest class among the known types picks the rate, and a class with no configured
        // rate gets 14 days; a family with no known types takes the longest rate of any class.
        return known.Count == 0 ? o.TypeRatingDaysByClass.Values.DefaultIfEmpty(14).Max() : o.TypeRatingDaysByClass.GetValueOrDefault(ClassProfiles.RateKey(known.Min()), 14);
    }

    /// <summary>
    /// Why the office can't train this pilot now. <paramref name="onCrewTrip"/> is a pilot on a crew's
    /// trip; <paramref name="trainingNow"/> a course in progress; <paramref name="firstOfficerInHand"/>
    /// the pilot on the active trip.
    /// </summary>
    public static IReadOnlyList<string> Blockers(CrewMember c, CrewTrainingOptions o, bool onCrewTrip, bool trainingNow, bool firstOfficerInHand)
    {
        // Every reason that applies is collected rather than stopping at the first one, and an
        // empty list means the pilot can be trained.
        var b = new List<string>();
        if (!o.Enabled)
        {
            b.Add("Crew training isn't offered.");
        }

        if (c.Status != CrewStatus.Hired)
        {
            b.Add("That pilot isn't on the payroll.");
        }

        if (o.MonthlyOnly && c.Contract != CrewContract.Monthly)
        {
            b.Add(c.Name + " isn't on a monthly contract: contract and agency pilots bring their own ratings.");
        }

        if (trainingNow)
        {
            b.Add(c.Name + " has a course booked already.");
        }

        if (onCrewTrip)
        {
            b.Add(c.Name + " is on a crew's trip: let it finish or take it back first.");
        }

        if (firstOfficerInHand)
        {
            b.Add(c.Name + " is your first officer on the trip in hand: send it back to bookings first.");
        }

        return b;
    }

    /// <summary>Apply a finished course to the pilot: add the rating, or step the skill up.</summary>
    public static void Complete(CrewMember c, CourseKind kind, string code)
    {
        switch (kind)
        {
            case CourseKind.Rating:
                var list = CrewRules.Ratings(c.Ratings).ToList();
                // Finishing a rating the pilot already holds leaves the list unchanged, so a
                // repeated completion never adds the code twice.
                if (!list.Contains(code))
                {
                    list.Add(code);
                }

                // The ratings are written back as one string joined with semicolons.
                c.Ratings = string.Join(';', list);
                break;
            case CourseKind.Handling:
                c.Handling = StepUp(c.Handling);
                break;
            case CourseKind.Systems:
                c.Discipline = StepUp(c.Discipline);
                break;
            case CourseKind.Service:
                c.Service = StepUp(c.Service);
                break;
        }
    }

    // Skill records are `int` (the game's crew files are 1 to 5), but the 0 default behaves as the neutral 3.
    private static int StepUp(int level) => Math.Min(5, Math.Clamp(level == 0 ? 3 : level, 1, 5) + 1);
}
