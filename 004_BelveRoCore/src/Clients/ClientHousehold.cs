/*
 * Draw builds a client's household once, from a stream seeded with the client id, using the
 * client's archetype chances or the defaults. Household and HouseholdChild are the saved shapes,
 * and their optional dates are left out of JSON when null. AtHome is the single test that
 * FamilyParty and Aboard share. Aboard takes the caller's per-trip roll, so who travels varies by
 * trip while the household stays fixed.
 */
using System.Text.Json.Serialization;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>The household a client carries abroard: a partner, children by life stage, an
/// assistant — kind-leaning per group, drawn to chance, kept on the body.</summary>
public sealed class Household
{
    /// <summary>The partner as the roster reads them: "first last".</summary>
    public string? Partner { get; set; }

    /// <summary>The children, oldest first.</summary>
    public List<HouseholdChild> Children { get; set; } = [];

    /// <summary>The assistant travelling with them, "first last".</summary>
    public string? Assistant { get; set; }
}

/// <summary>One child: a name, and the life stage the destination rolls.</summary>
public sealed class HouseholdChild
{
    /// <summary>When the child came to be a child — installed by a client life event; the
    /// <see cref="ClientLives.MemberAt"/> truth floors it at their birthday, else 1 January of their
    /// anniversary year.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? MarriedUtc { get; set; }

    /// <summary>When <see cref="Stage"/> last changed — stamped by <see cref="ClientLives.AgeHousehold"/>
    /// the day it re-draws; the child's own anniversary when they are made fresh.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? StageFromUtc { get; set; }

    /// <summary>The child's name, "first last".</summary>
    public string Name { get; set; } = "";

    /// <summary>The stage: "Young", "School", "University", or "Grown".</summary>
    public string Stage { get; set; } = "";

    /// <summary>The university the child attends for a "University" child; null for any other, and
    /// for one whose draw found no host.</summary>
    public string? UniversityId { get; set; }

    /// <summary>The university's name; null where <see cref="UniversityId"/> is.</summary>
    public string? UniversityName { get; set; }

    /// <summary>The university's destination ICAO; null where <see cref="UniversityId"/> is.</summary>
    public string? UniversityIcao { get; set; }

    /// <summary>The sim day the child goes to the university — null for an un-placed
    /// child.</summary>
    public DateTime? StartedUtc { get; set; }
}

/// <summary>
/// Client households: each client's family rolls once — kind-leaning per group — onto their
/// brief's person: a partner when settled, children by the archetype's range, a retired couple's
/// children grown and left behind. <see cref="Aboard"/> reads the day's body — a family flight carries
/// them all, a business client's assistant goes along on a share of their trips.
/// </summary>
public static class ClientHousehold
{
    /// <summary>A child's stage: under school age.</summary>
    public const string Young = "Young";

    /// <summary>A child's stage: of school age; paired with <see cref="Young"/> as the stages that
    /// travel with the family.</summary>
    public const string School = "School";

    /// <summary>A child's stage: at university.</summary>
    public const string University = "University";

    /// <summary>A child's stage: grown and elsewhere.</summary>
    public const string Grown = "Grown";

    /// <summary>The child goes along — not grown, not at university. One truth across the draw, receipt,
    /// and every screen.</summary>
    public static bool AtHome(HouseholdChild k) => k.Stage is Young or School;

    /// <summary>Draws a client's household, kind-leaning by their group — <paramref name="name"/>
    /// supplies seeded names, the client's last name into the partner rule.</summary>
    public static Household Draw(Client c, HouseholdOptions o, Func<Random, (string, string)> name)
    {
        var h = new Household();
        // Clients who book for a group get an empty household and consume no rolls.
        if (c.Profile.BooksForGroup)
            return h;
        HouseholdChances of = o.ByArchetype.TryGetValue(c.ArchetypeId, out var chances) ? chances : o.Default;

        // Every roll below comes from this one stream in a fixed order: partner chance, partner
        // names, children count, each child's stage and name, then the assistant. Adding, removing
        // or reordering a draw changes the household of every client drawn after it.
        var r = LivesRoll.Of(c.Id, "household");
        var last = PersonName.Split(c.Name).Last is { Length: > 0 } l ? l : c.Name;
        bool retires = c.ArchetypeId == "retired-couple";
        // A retired couple always has a partner. The short-circuit skips the partner-chance roll
        // for them, so their later draws sit one step earlier in the stream.
        if (retires || r.NextDouble() * 100d < of.PartnerPercent)
        {
            var (first, _) = name(r);
            // A second name call happens only when the partner does not share the client's last
            // name, and only its surname is used.
            h.Partner = first + " " + (r.NextDouble() * 100d < o.PartnerSharesNamePercent ? last : name(r).Item2);
        }

        // Children [lo, hi] is inclusive because Random.Next excludes the upper bound. The Max
        // guards a reversed pair: [2, 1] becomes Next(2, 3), which is always 2. Any array that is
        // not exactly two long gives no children.
        var kids = of.Children is [var lo, var hi] ? r.Next(lo, Math.Max(lo, hi) + 1) : 0;
        // Ordinal order keeps each weight index tied to the same stage on every run.
        var stages = o.ChildStages.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToList();
        for (var i = 0; i < kids; i++)
        {
            // A retired couple's children are all Grown and use no stage roll. With no stages
            // configured, children are School.
            var stage = retires
                ? Grown // a grown child, left behind
                : stages.Count == 0
                  ? School
                  : stages[LivesRoll.Weighted(r, stages.Select(s => s.Value).ToList())].Key;
            // Children take the client's last name and are added in draw order.
            h.Children.Add(new HouseholdChild { Name = name(r).Item1 + " " + last, Stage = stage });
        }

        if (r.NextDouble() * 100d < of.AssistantPercent)
        {
            var (first, last2) = name(r);
            h.Assistant = first + " " + last2;
        }

        return h;
    }

    /// <summary>The FamilyParty size of the day — the client, their partner, and the children
    /// at home. A child at university, or grown, is not aboard; their roster truth is the same
    /// everywhere.</summary>
    public static int FamilyParty(Household h) =>
        1 + (h.Partner is null ? 0 : 1) + h.Children.Count(AtHome);

    /// <summary>Who goes along on a body's trip: a passenger trip carries them all, a
    /// business client's assistant on a share of their days — sourced from the client, so the resolved
    /// receipt and a save in flight never drift apart. The day's one roll.</summary>
    public static IReadOnlyList<string> Aboard(Household h, TripType type, Random tripRoll, HouseholdOptions o)
    {
        // A trip type not listed below carries nobody and consumes no roll.
        switch (type)
        {
            case TripType.Leisure:
                var all = new List<string>();
                // OfType drops a null partner; the client is never in this list, whereas
                // FamilyParty counts the client.
                all.AddRange(new[] { h.Partner }.OfType<string>());
                all.AddRange(h.Children.Where(AtHome).Select(k => k.Name));
                return all;
            // The assistant is checked first, so the trip roll is consumed only for a client who
            // has one.
            case TripType.Executive when h.Assistant is not null &&
                                                tripRoll.NextDouble() * 100d < o.AssistantTravelsPercent:
                return [h.Assistant];
            default:
                return [];
        }
    }
}
