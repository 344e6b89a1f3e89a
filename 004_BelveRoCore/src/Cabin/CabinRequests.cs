/*
 * Turns the passenger requests written into a trip's soft requirements into scored results and
 * their effects. Request texts are parsed through the shared case-insensitive ByText table. Score
 * runs OnTrip for each request, and OnTrip in turn folds OnLeg over every leg. Why then writes a
 * remark for each result. Effects and Summary read that list of ScoredRequest. The ToJson and
 * FromJson pairs store results and fitted cabins through one options object that writes enums as
 * their names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Cabin;

/// <summary>
/// The special requests a passenger gives — and whether the cabin
/// met them, leg by leg and across the whole trip.
///
/// <para>
/// The amenity requests (Wi-Fi, the catering levels, champagne) are met or missed by
/// what the cabin holds and what was booked. Ground transport and customs are met by
/// what the airports offer and what was booked there; a diverted leg excuses them.
/// </para>
/// </summary>
public static class CabinRequests
{
    // The request texts the trip planner writes into the soft requirements.
    public const string Wifi = "Wi-Fi";
    /// <summary>
    /// These texts are the keys of ByText, so they can be parsed in any letter case once trimmed,
    /// and Text gives them back in this exact spelling.
    /// </summary>
    public const string LightCatering = "Light catering";
    public const string HotMeal = "Hot meal on board";
    public const string FullCatering = "Full catering";
    public const string Champagne = "Champagne on board";
    /// <summary>
    /// Ground transport and the car to the clinic are scored and remarked on in exactly the same
    /// way, by the car offered and booked at each leg.
    /// </summary>
    public const string GroundTransport = "Ground transport at arrival";
    public const string CarToClinic = "Car to the clinic at arrival";
    /// <summary>
    /// This text maps to CabinRequest.CustomsAtFbo, whose member name differs from the constant's.
    /// </summary>
    public const string Customs = "Customs at the FBO";
    /// <summary>
    /// The stand-up cabin request has no constant here; its text appears only as a key in ByText.
    /// </summary>
    public const string ExecutiveCabin = "Executive cabin";

    /// <summary>
    /// Reads a request's text, or false when it is not one of them — free text that no request
    /// can be scored against.
    /// </summary>
    public static bool TryParse(string text, out CabinRequest request) =>
        ByText.TryGetValue(text.Trim(), out request);

    /// <summary>The request's text as it is written into — and read out of — the soft requirements.</summary>
    public static string Text(CabinRequest request) =>
        ByText.FirstOrDefault(kv => kv.Value == request).Key ?? "Request";

    /// <summary>
    /// The requests a trip's soft requirements carry, in the order they were written, each once.
    /// </summary>
    public static IReadOnlyList<CabinRequest> Of(Trip trip) =>
        trip.SoftRequirements.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(ByText.ContainsKey).Select(t => ByText[t]).Distinct().ToList();

    /// <summary>The soft requirements that are not passenger requests
    /// (<see cref="Domain.Trip.SoftRequirements"/>).</summary>
    public static string Unscored(Trip trip) => string.Join("; ", trip.SoftRequirements
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(t => !ByText.ContainsKey(t)));

    /// <summary>
    /// The requests in lower case, to read mid-sentence, with "Wi-Fi" left as it is.
    /// </summary>
    public static string InASentence(string softRequirements) => string.Join(", ",
        softRequirements.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.StartsWith(Wifi, StringComparison.Ordinal) ? t : char.ToLowerInvariant(t[0]) + t[1..]));

    /// <summary>
    /// Whether <paramref name="trip"/> is scored on the passenger's requests. Freelance, ferry and
    /// empty-leg flights are not, nor is a flight with no passengers aboard.
    /// </summary>
    public static bool IsScored(Trip trip) => !trip.IsFreelance && !trip.IsFerry
                                              && trip.EmptyLegOfferId is null
                                              && trip.Pax > 0;

    /// <summary>
    /// Whether <paramref name="request"/> is met on one leg. The trip-level result is
    /// <see cref="OnTrip(CabinRequest,IReadOnlyList{LegFacts},CabinOptions)"/>.
    /// </summary>
    public static RequestResult OnLeg(CabinRequest request, LegFacts leg, CabinOptions o) =>
        request switch
        {
            CabinRequest.Wifi => leg.Wifi switch
            {
                CabinItem.WifiSatellite => RequestResult.Met,
                CabinItem.WifiAirToGround => leg.CoveredPercent >= o.Wifi.MetCoveredPercent
                    ? RequestResult.Met
                    : leg.CoveredPercent >= o.Wifi.PartCoveredPercent
                        ? RequestResult.Part
                        : RequestResult.Missed,
                CabinItem.WifiMessaging => RequestResult.Part, // messages, not Wi-Fi
                _ => RequestResult.Missed,                     // not fitted
            },
            CabinRequest.LightCatering => leg.Catering is null ? RequestResult.Missed : RequestResult.Met,
            CabinRequest.HotMeal => leg.Catering is null ? RequestResult.Missed
                : !leg.Galley ? RequestResult.Part
                : leg.Catering >= CateringLevel.Hot ? RequestResult.Met : RequestResult.Part,
            CabinRequest.FullCatering => (leg.Galley && leg.Catering == CateringLevel.Full) ? RequestResult.Met
                : leg.Catering is null ? RequestResult.Missed : RequestResult.Part,
            CabinRequest.Champagne => leg.Catering is not null && leg.Champagne ? RequestResult.Met : RequestResult.Missed,
            // A diverted leg, or an airport that offers no car, excuses the request.
            CabinRequest.GroundTransport or CabinRequest.CarToClinic =>
                leg.Diverted || !leg.CarOffered ? RequestResult.Excused
                    : leg.Car ? RequestResult.Met : RequestResult.Missed,
            // "Customs at the FBO" is asked of the leg that crosses the border; a leg that does not
            // cross, a diverted leg, or one where customs is not offered excuses it.
            CabinRequest.CustomsAtFbo =>
                !leg.CrossesBorder ? RequestResult.Excused
                    : leg.Diverted || !leg.CustomsOffered ? RequestResult.Excused
                    : leg.Customs ? RequestResult.Met : RequestResult.Missed,
            // The "Executive cabin" request is met by an executive cabin and missed by another
            // layout; a VIP cabin has no layout to change, so the leg is excused.
            CabinRequest.ExecutiveCabin => leg.ExecutiveCabin switch
            {
                true => RequestResult.Met,
                null => RequestResult.Excused,
                false => RequestResult.Missed,
            },
            CabinRequest.StandUpCabin => leg.StandUpCabin == true ? RequestResult.Met : RequestResult.Missed,
            _ => RequestResult.Missed,
        };

    /// <summary>
    /// The request's result over the trip: excused when every leg excuses it, met when
    /// every other leg meets it, missed when every other leg misses it, and partly met otherwise.
    /// </summary>
    public static RequestResult OnTrip(CabinRequest request, IReadOnlyList<LegFacts> legs, CabinOptions o)
    {
        // Excused legs are dropped before folding. Leg results Met, Excused and Missed leave Met
        // and Missed, which fold to Part, and a leg that diverted cannot turn a met request into a
        // missed one.
        var results = legs.Select(l => OnLeg(request, l, o)).Where(r => r != RequestResult.Excused).ToList();
        // This catches both an empty leg list and a request every leg excused. It must come before
        // the All checks, which are true on an empty list.
        if (results.Count == 0) return RequestResult.Excused;
        if (results.All(r => r == RequestResult.Met)) return RequestResult.Met;
        // Any mix of results, or any Part, gives Part. So Part with Part stays Part, and Missed
        // with Missed is Missed.
        return results.All(r => r == RequestResult.Missed) ? RequestResult.Missed : RequestResult.Part;
    }

    /// <summary>
    /// A given set of requests, taken over the legs and scored — the window's row set,
    /// each with the reason for its result.
    /// </summary>
    public static IReadOnlyList<ScoredRequest> Score(IReadOnlyList<CabinRequest> requests,
        IReadOnlyList<LegFacts> legs, CabinOptions o)
    {
        // Keeps the requests' order and any duplicates. Each request is run through OnLeg over
        // every leg twice, once in OnTrip and again in Why.
        return requests
            .Select(r => { var result = OnTrip(r, legs, o); return new ScoredRequest(r, result, Why(r, result, legs, o)); })
            .ToList();
    }

    /// <summary>
    /// The reputation and loyalty the trip's requests are worth. Excused requests and
    /// the stand-up cabin are left out. Loyalty is earned per met and partly met request and lost
    /// per missed one, the loss capped; reputation comes from all requests met or from many missed.
    /// </summary>
    public static RequestEffects Effects(IEnumerable<ScoredRequest> results, CabinOptions o)
    {
        // The thresholds and per-request weights all come from the options' effect settings.
        RequestEffectOptions e = o.Effects;
        var scored = results.Where(r => r.Result != RequestResult.Excused && r.Request != CabinRequest.StandUpCabin).ToList();
        // An empty set gives no effects. That includes a trip whose every request was excused,
        // which earns no all-met reputation even though nothing was missed.
        if (scored.Count == 0) return new RequestEffects(0, 0);
        int met = scored.Count(r => r.Result == RequestResult.Met), part = scored.Count(r => r.Result == RequestResult.Part);
        // The cap in the next statement only limits a loss when MissedLoyalty is negative and
        // MaxMissedLoyalty positive. With MetLoyalty 2, PartLoyalty 1, MissedLoyalty -3 and a cap
        // of 5, one met, one partly met and three missed give 2 + 1 + max(-9, -5) = -2.
        int missed = scored.Count(r => r.Result == RequestResult.Missed);
        // The loyalty lost from missed requests is capped at MaxMissedLoyalty per trip.
        double loyalty = met * e.MetLoyalty + part * e.PartLoyalty
                         + Math.Max(missed * e.MissedLoyalty, -e.MaxMissedLoyalty);
        // The all-met case is tested first and needs at least AllMetMinRequests requests. The
        // many-missed test compares in whole numbers, so nothing is divided. With
        // ManyMissedPercent 40, two missed out of five gives 200 >= 200 and earns
        // ManyMissedReputation. Partly met requests never count as missed. Anything between the
        // two cases gives zero.
        double reputation = met == scored.Count && scored.Count >= e.AllMetMinRequests ? e.AllMetReputation
                            : missed * 100.0 >= scored.Count * e.ManyMissedPercent ? e.ManyMissedReputation
                            : 0;
        // Both values are doubles, built from the option weights, with no rounding here.
        return new RequestEffects(loyalty, reputation);
    }

    /// <summary>The turn report's line: "2 of 3 requests met".</summary>
    public static string Summary(IReadOnlyList<ScoredRequest> results)
    {
        // Only excused results are dropped here; stand-up cabin results still count. Its tallies
        // can therefore differ from those in Effects. One met, one missed and one excused reads "1
        // of 2 requests met", and a single counted request drops the plural.
        var scored = results.Where(r => r.Result != RequestResult.Excused).ToList();
        return scored.Count == 0
            ? "None of the requests counted"
            : $"{scored.Count(r => r.Result == RequestResult.Met)} of {scored.Count} request{(scored.Count == 1 ? "" : "s")} met";
    }

    // The reason for a request's result, for the window's Remarks column, taken from the first
    // leg the request was missed or partly met on, else the first leg.
    private static string Why(CabinRequest request, RequestResult result, IReadOnlyList<LegFacts> legs, CabinOptions o)
    {
        // The remark reads the first leg that missed or partly met the request, else the first
        // leg. With no legs at all, a default leg is built so the switch below always has facts to
        // read. The excused wording for cars and customs looks across all legs rather than at this
        // one, while the Wi-Fi remark describes this leg whatever the trip result was.
        var leg = legs.FirstOrDefault(l => OnLeg(request, l, o) is RequestResult.Missed or RequestResult.Part) ?? legs.FirstOrDefault()
                  ?? new(null, 0, false, false, null, null, false, false, false, true, true, false, false);
        return request switch
        {
            CabinRequest.Wifi => leg.Wifi switch
            {
                CabinItem.WifiSatellite => "global satellite on board",
                CabinItem.WifiAirToGround => $"air-to-ground covers {leg.CoveredPercent:0}% of the route",
                CabinItem.WifiMessaging => "messaging only",
                _ => "no Wi-Fi running",
            },
            CabinRequest.LightCatering => result == RequestResult.Met ? "catering booked" : "no catering booked",
            CabinRequest.HotMeal or CabinRequest.FullCatering =>
                result != RequestResult.Met ? leg.Catering is null ? "no catering booked"
                    : !leg.Galley ? "no galley on board" : "a lesser level booked"
                : "galley, and the catering booked",
            CabinRequest.Champagne => result == RequestResult.Met ? "booked with the catering" : "no champagne booked",
            CabinRequest.GroundTransport or CabinRequest.CarToClinic =>
                result == RequestResult.Met ? "car booked"
                : result == RequestResult.Excused ? legs.Any(l => l.Diverted) ? "the flight diverted" : "no cars at that airport"
                : "no car booked",
            CabinRequest.CustomsAtFbo =>
                result == RequestResult.Met ? "customs booked"
                : result == RequestResult.Excused ? legs.All(l => !l.CrossesBorder) ? "no border crossed"
                    : legs.Any(l => l.Diverted) ? "the flight diverted" : "no FBO there offers it"
                : "customs not booked",
            CabinRequest.ExecutiveCabin => result switch
            {
                RequestResult.Met => "executive layout",
                RequestResult.Excused => "a VIP cabin, with no layout to change",
                _ => "the high-density layout",
            },
            _ => result == RequestResult.Met ? "room to stand" : "no room to stand",
        };
    }

    /// <summary>Serializes the trip's scored requests for the trip log.</summary>
    public static string ToJson(IReadOnlyList<ScoredRequest> results) =>
        JsonSerializer.Serialize(results, Json);

    /// <summary>
    /// A null or empty string gives an empty list, as does JSON that reads as null. Request and
    /// result names are read back through the same enum-name converter used to write them.
    /// </summary>
    public static IReadOnlyList<ScoredRequest> FromJson(string json) =>
        string.IsNullOrEmpty(json) ? [] : JsonSerializer.Deserialize<List<ScoredRequest>>(json, Json) ?? [];

    /// <summary>Serializes the tail's fitted cabin for the booking log.</summary>
    public static string ToJson(TailCabin tail) => JsonSerializer.Serialize(tail, Json);

    /// <summary>
    /// A null or empty string gives null rather than throwing. Any other text must parse as a
    /// TailCabin written with the same options.
    /// </summary>
    public static TailCabin? TailFromJson(string json) =>
        string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<TailCabin>(json, Json);

    /// <summary>
    /// Lookups here are ordinal and ignore case. Callers trim first, as TryParse and the
    /// TrimEntries split in Of and Unscored do. Each request appears as a value only once, so the
    /// reverse lookup in Text is unambiguous. A request absent from this table comes back from Text
    /// as "Request".
    /// </summary>
    private static readonly Dictionary<string, CabinRequest> ByText = new(StringComparer.OrdinalIgnoreCase)
    {
        [Wifi] = CabinRequest.Wifi, [LightCatering] = CabinRequest.LightCatering, [HotMeal] = CabinRequest.HotMeal,
        [FullCatering] = CabinRequest.FullCatering, [Champagne] = CabinRequest.Champagne,
        [GroundTransport] = CabinRequest.GroundTransport, [CarToClinic] = CabinRequest.CarToClinic,
        [Customs] = CabinRequest.CustomsAtFbo, [ExecutiveCabin] = CabinRequest.ExecutiveCabin, ["Stand-up cabin"] = CabinRequest.StandUpCabin,
    };

    /// <summary>
    /// One shared options object serves every read and write. Because enums are stored by name,
    /// renaming a CabinRequest, RequestResult or CabinItem member stops older stored JSON from
    /// reading back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
}

/// <summary>An equipment feature's cost and shop time.</summary>
/// <param name="InstalledUsd">Installed cost, charged at fit-out.</param>
/// <param name="MonthlyUsd">What it costs each month, service fees included.</param>
/// <param name="ShopDays">The shop time the fit-out takes.</param>
public sealed record CabinOffer(CabinItem Item, decimal InstalledUsd, decimal MonthlyUsd, double ShopDays);

/// <summary>
/// A tail's fitted cabin: the extras the special requests are
/// scored against.
/// </summary>
/// <remarks><see cref="ExecutiveCabin"/> and <see cref="StandUpCabin"/> are nullable: null means the
/// log does not say.</remarks>
public sealed record TailCabin(string Registration, int? Seats, CabinItem? Wifi, bool Galley,
    bool? ExecutiveCabin, bool? StandUpCabin);
