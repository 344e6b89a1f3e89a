/*
 * Turns a region's seasonal profile and a market index into one demand factor, then into a stepped
 * shade, a list of reasons and a one-line headline. Of multiplies the two rhythms, keeps a reason
 * for each one that moved demand, and labels the seasonal one through SeasonName. Headline reads
 * back the first reason's label and the stored factor, so it expects a RegionBusy built by Of or
 * shaped the same way. Shade and Signed are the shared formatting steps, with the shading
 * thresholds taken from RhythmOptions.
 */
namespace BelveRo.Core.Market;

/// <summary>A travel place's season: the months it is busy, what kind of place it is, and its weight.</summary>
    public sealed record SeasonalPlace(IReadOnlySet<int> Months, IReadOnlySet<string> Character, double Weight);

/// <summary>A region's charter demand for the month: its seasonal profile times the market rhythm,
/// with the reasons that moved it, largest first.</summary>
    public static class BusyMonth
    {
        /// <summary>One region's demand reading at a moment.</summary>
        public static Market.RegionBusy Of(string regionId, IReadOnlyList<double> profile, DateTime utc, double longitude, double latitude, string country, IReadOnlyList<Market.SeasonalPlace> places, RhythmOptions o)
        {
            // With seasons switched off the season factor is exactly 1, so it drops out of the
            // product and never adds a reason below.
            var season = o.SeasonsOn ? WorldRhythm.SeasonAt(profile, utc, longitude) : 1;
            var world = WorldRhythm.Index(regionId, utc, o);
            // The two multiply: a season of 1.20 and a market of 0.90 give 1.08, so the reasons
            // show +20% and −10% while the headline shows up 8%.
            var factor = season * world;
            // The month comes from WorldRhythm.Local of the UTC time and longitude rather than
            // from utc.Month, and SeasonName names the season for this month.
            var month = Market.WorldRhythm.Local(utc, longitude).Month;
            var reasons = new List<(double w, string r)>();
            // A move under 0.02 either way counts as no move and gives no reason; each reason is
            // weighted by its distance from 1 so the larger move sorts first.
            if (Math.Abs(season - 1) >= 0.02)
            {
                reasons.Add((Math.Abs(season - 1), $"{SeasonName(season, month, latitude, country, places, o)}: demand {Signed(season)}"));
            }
            if (Math.Abs(world - 1) >= 0.02)
            {
                // Only the direction picks the market label; the text before the colon is what
                // Headline quotes.
                reasons.Add((Math.Abs(world - 1), (world > 1 ? "Busy market" : "Quiet market") + $": demand {Signed(world)}"));
            }
            // OrderByDescending is stable, so when both moves are equal the season reason stays
            // ahead of the market one.
            var names = reasons.OrderByDescending(r => r.w).Select(r => r.r).ToList();
            // The stored factor is rounded to three places and Headline works from that rounded
            // value, while the shade is taken from the unrounded product.
            return new(regionId, Math.Round(factor, 3), Shade(factor, o), names);
        }

        /// <summary>The headline a reading leads with: the strongest reason, then the region, then
        /// how far demand sits from normal. Null when nothing moves demand.</summary>
        public static string? Headline(Market.RegionBusy busy, string regionName)
        {
            // No reasons means both moves stayed under 2%.
            if (busy.Reasons.Count == 0)
            {
                return null;
            }
            // The label is the text before the first colon, e.g. "Ski season" from "Ski season:
            // demand +20%"; none of the labels Of builds contains a colon of its own.
            var reason = busy.Reasons[0].Split(':')[0];
            // Example: a factor of 0.92 gives "8%" with the down wording below; reasons that
            // cancel out, such as 1.25 times 0.8, read as up 0%.
            var amount = FormattableString.Invariant($"{Math.Abs(busy.Factor - 1) * 100:0}%");
            return busy.Factor < 1
                ? $"{reason}: charter demand in {regionName} down {amount} this month"
                : $"{reason} lifts charter demand in {regionName}: up {amount} this month";
        }

        /// <summary>How many shading thresholds a demand factor reaches, so the shading steps
        /// rather than going continuous.</summary>
        public static int Shade(double factor, RhythmOptions o)
            => o.BusyShades.Count(step => factor >= step);

        /// <summary>"+17%" or "−8%" for the reading.</summary>
        public static string Signed(double factor)
            => factor >= 1 ? FormattableString.Invariant($"+{(factor - 1) * 100:0}%") : FormattableString.Invariant($"−{(1 - factor) * 100:0}%");

        /// <summary>What to call the season behind a demand shift: the character of the places busy
        /// around this month, else a general name for the time of year.</summary>
        private static string SeasonName(double season, int month, double latitude, string country, IReadOnlyList<Market.SeasonalPlace> places, RhythmOptions o)
        {
            // With seasonal places the name comes from what is busy nearby; without them, from the
            // month and hemisphere. This is only reached when the season moved by 2% or more.
            if (places.Count > 0)
            {
                // With places present, a below-normal season is always called off season, whatever
                // the places are.
                if (season < 1)
                {
                    return "Off season";
                }
                // Neighbouring months wrap across the year, so January looks at December and
                // February, and December looks at November and January.
                var before = month == 1 ? 12 : month - 1;
                var after = month == 12 ? 1 : month + 1;
                // A place counts when it is busy this month or in either neighbour, so a place
                // busy through March still names an April reading.
                var near = places.Where(p => p.Months.Contains(month) || p.Months.Contains(before) || p.Months.Contains(after)).ToList();
                // SeasonNames is searched in its own order, and the first character carried by a
                // near place with positive weight wins: a place tagged both beach and island gives
                // Island season.
                foreach (var (character, name) in SeasonNames)
                {
                    if (near.Any(p => p.Weight > 0 && p.Character.Contains(character)))
                    {
                        return name;
                    }
                }
                // Reached when no near place carries a listed character, or every such place has
                // zero or negative weight.
                return "High season";
            }
            // Without places, any rise is called Conference season; the names below are all for
            // falls.
            if (season > 1)
            {
                return "Conference season";
            }
            if (month == 12)
            {
                return "Year-end lull";
            }
            // Latitude 0 and above counts as northern; the August break also needs a non-empty
            // country listed in the options' QuietAugustCountries.
            if (latitude >= 0 && month == 8 && country is { Length: > 0 } && o.Seasons.QuietAugustCountries.Contains(country))
            {
                return "August break";
            }
            // Summer is July and August in the north and January and February in the south, so
            // latitude −33 in February gives Summer lull.
            var summer = latitude >= 0 ? month is 7 or 8 : month is 1 or 2;
            return summer ? "Summer lull" : "A quieter month";
        }

        /// <summary>
        /// Order is priority: earlier entries win when a near place carries several characters, and
        /// music and shows share one name.
        /// </summary>
        private static readonly (string Character, string Name)[] SeasonNames =
        {
            ("ski", "Ski season"),
            ("island", "Island season"),
            ("beach", "Beach season"),
            ("sun", "Sun season"),
            ("golf", "Golf season"),
            ("water", "Summer on the water"),
            ("mountain", "Mountain season"),
            ("music", "Festival season"),
            ("shows", "Festival season"),
            ("wine", "Wine country's season"),
            ("spa", "Spa season"),
        };
    }
