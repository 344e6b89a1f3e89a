/*
 * Builds the per-airport weather cards for a leg by pairing each airport with its stored
 * observation, forecast and nearest-station note, and decides whether a fresh reading is due.
 * Airports() gives the ordered, de-duplicated station list, Of() assigns each station a role and
 * calls Card(), and Card() formats the observation fields and calls TafRows() for the forecast
 * periods. Every method reads only its arguments and no shared state is kept.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Weather;

namespace BelveRo.Data.Views;

/// <summary>
/// The weather cards, one place: which observation is due and what each
/// airport's card reads. The trip sheet and the briefing both ask here,
/// so the two never drift.
/// </summary>
public static class AirportWeatherCards
{
    /// <summary>
    /// How far the read and current clocks are moved back before the
    /// refresh schedule judges whether an observation is due.
    /// </summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Is a leg's observation due? The market's refresh schedule answers,
    /// with both clocks moved back by <see cref="Grace"/>.
    /// </summary>
    public static bool Due(DateTime readUtc, DateTime nowUtc, WeatherOptions o)
        => RefreshSchedule.TurnDue(readUtc - Grace, nowUtc - Grace, o.RefreshMinutePastHour, o.RefreshEveryMinutes);

    /// <summary>
    /// A leg's airports and the cards a trip sheet draws for them.
    /// </summary>
    /// <param name="leg">The leg the airframe would fly next.</param>
    /// <param name="airports">The leg's airports, in the order they read.</param>
    /// <param name="metars">Current observations, by station.</param>
    /// <param name="tafs">Forecasts, by station (may be empty).</param>
    /// <param name="nearest">The reporting station near stations that report none, by station.</param>
    public static List<WeatherCard> Of(
        TripLeg leg,
        IReadOnlyList<string> airports,
        IReadOnlyDictionary<string, Metar> metars,
        IReadOnlyDictionary<string, Taf> tafs,
        IReadOnlyDictionary<string, string> nearest)
    {
        var result = new List<WeatherCard>(airports.Count);
        foreach (var icao in airports)
        {
            // The comparison is ordinal and case-sensitive. Any station matching neither end is
            // labelled ALT, and when departure and arrival are the same station the card reads
            // DEP.
            var role = icao == leg.FromIcao ? "DEP" : icao == leg.ToIcao ? "ARR" : "ALT";
            // Cards keep the order of the airports list, so passing Airports() output gives
            // departure, arrival, then alternate.
            result.Add(Card(icao, role, metars, tafs, nearest));
        }

        return result;
    }

    /// <summary>
    /// The airports a leg's cards are FOR, in the order they read:
    /// departure, arrival, then the alternate that isn't already one of
    /// them. Empty entries and repeats are dropped.
    ///
    /// <paramref name="fetchedAlternate"/> is the alternate the last
    /// refresh actually read; when it is null the leg's OFP alternate is
    /// used instead.
    /// </summary>
    public static List<string> Airports(TripLeg leg, string? fetchedAlternate)
        => new[] { leg.FromIcao, leg.ToIcao, fetchedAlternate ?? leg.OfpAlternateIcao ?? "" }
            .Where(i => i.Length > 0)
            .Distinct()
            .ToList();

    /// <summary>
    /// One airport's card: the decoded observation and the raw lines,
    /// against the stored reading's OWN clock.
    /// </summary>
    public static WeatherCard Card(
        string icao,
        string role,
        IReadOnlyDictionary<string, Metar> metars,
        IReadOnlyDictionary<string, Taf> tafs,
        IReadOnlyDictionary<string, string> nearest)
    {
        var taf = tafs.GetValueOrDefault(icao);
        // A missing forecast or one whose issue time is the default DateTime leaves this empty
        // rather than printing a placeholder time.
        var issued = taf is { IssuedUtc: var t } && t != default ? "Issued " + WeatherDecode.Time(t) : "";
        if (!metars.TryGetValue(icao, out var m))
        {
            // The card without an observation still carries the forecast raw text, issue line and
            // periods. Its category tone is Muted and its figures are dashes.
            return new WeatherCard(icao, role, "", "NO METAR", "Muted", "—", "—", "—", "—", "—", "", "", "",
                "No current observation.", taf?.Raw ?? "", issued, TafRows(taf));
        }

        // The enum name upper-cased serves as both the label and the tone. An unknown category
        // shows "—" and takes the Muted tone.
        var category = m.Category != FlightCategory.Unknown ? m.Category.ToString().ToUpperInvariant() : "—";
        var wind = WeatherDecode.Wind(m.WindDirection, m.WindKt, m.GustKt);
        var altimeter = WeatherDecode.Altimeter(m.Raw);
        // A null ceiling reads "None", while other absent figures read "—" and hPa stays empty.
        // Visibility of 10 or more reads "10+ SM", and 1.5 reads "1.5 SM". With a nearest-station
        // entry the observed line reads "No METAR here: {station}, observed 14:53Z".
        return new WeatherCard(
            icao,
            role,
            "",
            category,
            m.Category == FlightCategory.Unknown ? "Muted" : category,
            m.CeilingFt is { } c ? $"{c:N0} ft" : "None",
            m.VisibilitySm is { } vis ? vis >= 10 ? "10+ SM" : $"{vis:0.#} SM" : "—",
            wind.Length > 0 ? wind : "—",
            m.TemperatureC is { } tc ? $"{tc:0}°C" : "—",
            altimeter?.InHg ?? "—",
            altimeter?.Hpa ?? "",
            WeatherDecode.Weather(m.Weather),
            $"{(nearest.TryGetValue(icao, out var n) ? $"No METAR here: {n}, observed " : "observed ")}{m.ObservedUtc:HH:mm}Z",
            m.Raw,
            taf?.Raw ?? "",
            issued,
            TafRows(taf));
    }

    /// <summary>
    /// A null forecast yields an empty list, so callers never receive null.
    /// </summary>
    public static IReadOnlyList<TafRow> TafRows(Taf? taf)
        => taf?.Periods.Select(p =>
        {
            var r = WeatherDecode.Read(p);
            // Facts whose decoded value is empty are dropped, so a period with only wind shows a
            // single fact.
            var facts = new[] {
                new TafFact("Wind", r.Wind), new TafFact("Vis", r.Visibility),
                new TafFact("Clouds", r.Clouds), new TafFact("Weather", r.Weather)
            }.Where(f => f.Value.Length > 0).ToList();
            var tone = r.Category != FlightCategory.Unknown ? r.Category.ToString().ToUpperInvariant() : "Muted";
            // Unlike the card, an unknown category here leaves the label empty instead of showing
            // "—", with Muted as the tone.
            return new TafRow(r.Title, r.When, r.Category != FlightCategory.Unknown ? r.Category.ToString().ToUpperInvariant() : "", tone, facts);
        }).ToList() ?? new List<TafRow>();
}
