/*
 * Gives a client a tier from 0 to 2 for one interest key, seeded from the client and the key so
 * repeated calls agree. At then reads that tier's widening from a per-tier settings array, using
 * the fallback when the array is too short.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>
/// Interest strength: a seeded casual/fan/devoted draw per rule per client, widening the
/// interest radius and the game and event schedules.
/// </summary>
public static class InterestStrength
{
    /// <summary>The casual tier — the current interest, games, and events menus.</summary>
    public const int Casual = 0;

    /// <summary>The fan tier.</summary>
    public const int Fan = 1;

    /// <summary>The devoted tier.</summary>
    public const int Devoted = 2;

    /// <summary>The strength of one thing for a client: a sports executive is devoted to their own
    /// first team, everyone else rolls for it.</summary>
    public static int Of(Client c, string key, InterestStrengthOptions o)
    {
        // A sports executive is devoted only to the first team in their profile. Other keys, and
        // executives with no teams, go to the roll.
        if (c.ArchetypeId == "sports-executive" && c.Profile.Teams.FirstOrDefault() == key)
            return Devoted;
        return OfId(c.Id, key, o);
    }

    /// <summary>A thing's strength by id alone — the watch match uses this for the focus and the other
    /// thing independently.</summary>
    public static int OfId(Guid id, string key, InterestStrengthOptions o)
    {
        // The key is part of the salt, so each interest rolls on its own stream and adding an
        // interest never shifts another's tier.
        var roll = LivesRoll.Weighted(LivesRoll.Of(id, "strength:" + key), o.StrengthShares);
        // The clamp keeps the tier within 0 to 2 even when StrengthShares holds more than three
        // weights.
        return Math.Clamp(roll, Casual, Devoted);
    }

    /// <summary>The strength's name.</summary>
    public static string Word(int strength) => strength switch
    {
        1 => "keen",
        2 => "devoted",
        _ => "casual",
    };

    /// <summary>A tier's widening from a per-strength table, or the fallback where the table is too
    /// short.</summary>
    public static double At(double[] byStrength, int strength, double fallback) =>
        byStrength.Length > strength ? byStrength[strength] : fallback;
}
