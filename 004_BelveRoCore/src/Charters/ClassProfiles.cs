/*
 * Builds the per-class flight profiles that quoting relies on, taking medians over each class's
 * aircraft types, and maps classes to their rate keys and readable names. Build groups the types
 * by class and, for each class, takes the median range, cruise speed and passenger count, skipping
 * any class where one of these is missing. RateKey and FromRateKey convert between a class and the
 * string its charter rate is stored under, and DisplayName and WithArticle produce text for
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Charters;

/// <summary>
/// The primary-constructor parameters are declared again as init properties, so each one can carry
/// its own documentation.
/// </summary>
public sealed record ClassProfile(AircraftClass Class, double RangeNm, double CruiseKtas, int MaxPax,
    int LargestPax = 0, double MinRunwayFt = 0)
{
    public AircraftClass Class { get; init; } = Class;

    public double RangeNm { get; init; } = RangeNm;

    public double CruiseKtas { get; init; } = CruiseKtas;

    /// <summary>The class's median certified passenger count — the full
    /// load the passenger factor is measured against.</summary>
    public int MaxPax { get; init; } = MaxPax;

    /// <summary>The largest passenger count among the class's types
    /// (0 = not given).</summary>
    public int LargestPax { get; init; } = LargestPax;

    /// <summary>The effective group ceiling of the class: the larger of
    /// <see cref="MaxPax"/> and <see cref="LargestPax"/>.</summary>
    public int GroupCap => Math.Max(MaxPax, LargestPax);

    /// <summary>The median runway requirement of the class's types (the
    /// jet-card minimum where given, else the takeoff distance); 0 when
    /// unknown.</summary>
    public double MinRunwayFt { get; init; } = MinRunwayFt;
}

/// <summary>
/// Any class missing from the switch throws, so a rate key can never silently fall back to a
/// default.
/// </summary>
public static class ClassProfiles
{
    // ─── Class keys & display names ───────────────────────────────────────

    /// <summary>The stable key an economy.json charter rate is filed
    /// under.</summary>
    public static string RateKey(AircraftClass c) => c switch
    {
        AircraftClass.PistonSingle => "PistonSingle",
        AircraftClass.PistonTwin => "PistonTwin",
        AircraftClass.Turboprop => "Turboprop",
        AircraftClass.VeryLightJet => "VeryLight",
        AircraftClass.LightJet => "Light",
        AircraftClass.MidsizeJet => "Midsize",
        AircraftClass.SuperMidsizeJet => "SuperMidsize",
        AircraftClass.LargeJet => "Large",
        AircraftClass.UltraLongRangeJet => "UltraLongRange",
        AircraftClass.Regional => "Regional",
        AircraftClass.Vvip => "Vvip",
        _ => throw new ArgumentOutOfRangeException(nameof(c), c, null)
    };

    /// <summary>
    /// A linear search over the enum values using exact, case-sensitive matching; an unknown key
    /// throws rather than returning a default.
    /// </summary>
    public static AircraftClass FromRateKey(string key)
    {
        foreach (var c in Enum.GetValues<AircraftClass>())
        {
            if (RateKey(c) == key)
            {
                return c;
            }
        }

        throw new ArgumentException($"Unknown charter class \"{key}\".", nameof(key));
    }

    public static string DisplayName(AircraftClass c)
    {
        // An unlisted class falls back to its enum name instead of throwing, so display text never
        // fails.
        return c switch
        {
            AircraftClass.PistonSingle => "piston single",
            AircraftClass.PistonTwin => "piston twin",
            AircraftClass.Turboprop => "turboprop",
            AircraftClass.VeryLightJet => "very light jet",
            AircraftClass.LightJet => "light jet",
            AircraftClass.MidsizeJet => "midsize jet",
            AircraftClass.SuperMidsizeJet => "super-midsize jet",
            AircraftClass.LargeJet => "large jet",
            AircraftClass.UltraLongRangeJet => "ultra-long-range jet",
            AircraftClass.Regional => "regional airliner",
            AircraftClass.Vvip => "VIP airliner",
            _ => c.ToString()
        };
    }

    public static string WithArticle(AircraftClass c)
    {
        var name = DisplayName(c);
        // The choice is made on the first letter only, giving "an ultra-long-range jet" and "a
        // very light jet".
        return (name[0] is 'a' or 'e' or 'i' or 'o' or 'u' ? "an " : "a ") + name;
    }

    /// <summary>Per-class profiles: the median range, cruise speed and
    /// passenger count over each class's types, the largest passenger
    /// count in the class and the median runway requirement.</summary>
    public static IReadOnlyDictionary<AircraftClass, ClassProfile> Build(IEnumerable<AircraftType> types)
    {
        var map = new Dictionary<AircraftClass, ClassProfile>();
        // A class whose types all lack range, cruise speed or passenger count gets no profile and
        // is left out of the map.
        foreach (var grp in types.GroupBy(t => t.Class))
        {
            var range = Median(grp.Select(t => t.RangeNm));
            var cruise = Median(grp.Select(t => t.MaxCruiseKtas));
            var pax = Median(grp.Select(t => (double?)t.MaxPax));
            if (range != null && cruise != null && pax != null)
            {
                // The median passenger count is floored, so a median of 7.5 becomes 7. LargestPax
                // is 0 when no type gives a count. Each type's runway uses its jet-card minimum if
                // present, otherwise its takeoff distance.
                map[grp.Key] = new ClassProfile(grp.Key, range.Value, cruise.Value,
                    (int)Math.Floor(pax.Value), grp.Max(t => t.MaxPax) ?? 0, Median(grp.Select(t => t.JetCardMinRunwayFt ?? t.TakeoffFt)) ?? 0);
            }
        }

        return map;
    }

    private static double? Median(IEnumerable<double?> values)
    {
        // Nulls are dropped before sorting, so missing values do not pull the median down.
        var list = values.Where(v => v.HasValue).Select(v => v!.Value).Order().ToList();
        if (list.Count == 0)
        {
            return null;
        }

        var mid = list.Count / 2;
        // An odd count takes the middle value; an even count averages the two middle values, so
        // [3, 5, 9, 10] gives 7.
        return list.Count % 2 == 1 ? list[mid] : (list[mid - 1] + list[mid]) / 2;
    }
}
