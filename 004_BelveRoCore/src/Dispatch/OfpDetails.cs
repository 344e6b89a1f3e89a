/*
 * Turns a flight-planning briefing's JSON into one immutable record, and saves and loads that
 * record as JSON text. Parse reads each value by object and field name through the OfpJson
 * helpers. It scales every weight and fuel figure by one factor taken from the root and rounds it,
 * turns duration strings into minutes and time strings into DateTime values, and builds the two
 * waypoint lists with Fixes. ToJson and FromJson share one options instance, so saving and loading
 * follow the same rules.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveRo.Core.Dispatch;

/// <summary>
/// The flight plan as parsed from the simOps dispatch briefing, weights and fuel in pounds.
/// </summary>
public sealed record OfpDetails
{
    public string? OriginName { get; init; }
    public string? DestinationName { get; init; }
    public double? OriginLat { get; init; }
    public double? OriginLon { get; init; }
    public double? DestinationLat { get; init; }
    public double? DestinationLon { get; init; }
    /// <summary>The destination's alternate.</summary>
    public double? AlternateLat { get; init; }
    public double? AlternateLon { get; init; }

    /// <summary>
    /// Weights are whole numbers after Parse, because each is scaled to pounds and then rounded.
    /// </summary>
    public double? ZeroFuelWeightLb { get; init; }
    public double? TakeoffWeightLb { get; init; }
    public double? LandingWeightLb { get; init; }
    public double? PayloadLb { get; init; }
    public double? CargoLb { get; init; }
    public double? MaxTakeoffWeightLb { get; init; }
    public double? MaxLandingWeightLb { get; init; }
    public double? MaxZeroFuelWeightLb { get; init; }

    /// <summary>
    /// Fuel figures are converted and rounded the same way as the weights above.
    /// </summary>
    public double? TaxiFuelLb { get; init; }
    public double? EnrouteBurnLb { get; init; }
    public double? ContingencyFuelLb { get; init; }
    public double? AlternateFuelLb { get; init; }
    public double? ReserveFuelLb { get; init; }
    public double? ExtraFuelLb { get; init; }
    public double? MinTakeoffFuelLb { get; init; }
    public double? PlannedTakeoffFuelLb { get; init; }
    public double? PlannedLandingFuelLb { get; init; }

    public double? InitialAltitudeFt { get; init; }
    public double? CruiseTasKt { get; init; }
    public string? CruiseProfile { get; init; }
    public string? StepClimbs { get; init; }
    public double? RouteDistanceNm { get; init; }
    public double? AirDistanceNm { get; init; }
    public double? AverageWindComponentKt { get; init; }
    public double? AverageTemperatureDeviationC { get; init; }
    /// <summary>
    /// These minutes come from Minutes: a value containing a colon keeps TimeSpan's full
    /// TotalMinutes, and any other value is rounded to one decimal place.
    /// </summary>
    public double? EnrouteMinutes { get; init; }
    public double? TaxiOutMinutes { get; init; }
    public double? TaxiInMinutes { get; init; }

    public DateTime? EstimatedOutUtc { get; init; }
    public DateTime? EstimatedOffUtc { get; init; }
    public DateTime? EstimatedOnUtc { get; init; }
    public DateTime? EstimatedInUtc { get; init; }

    public string? Callsign { get; init; }
    public string? FlightPlanText { get; init; }
    /// <summary>The AIRAC cycle simOps navigates by.</summary>
    public string? Airac { get; init; }

    /// <summary>
    /// Both lists start empty, so a plan built without waypoints holds no null list.
    /// </summary>
    public IReadOnlyList<OfpFix> Navlog { get; init; } = [];
    public IReadOnlyList<OfpFix> AlternateNavlog { get; init; } = [];

    /// <summary>
    /// Null properties are left out when writing, so saved text carries only the values that were
    /// present. Numbers stored as JSON strings are still accepted on reading.
    /// </summary>
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Writes the whole record, both waypoint lists included, with the shared options.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Null, empty or whitespace-only text returns null without calling the deserializer. Malformed
    /// JSON makes Deserialize throw a JsonException.
    /// </summary>
    public static OfpDetails? FromJson(string? json)
        => string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<OfpDetails>(json, Json);

    /// <summary>
    /// Parse simOps' dispatch briefing.
    /// </summary>
    public static OfpDetails? Parse(JsonElement root)
    {
        // The factor is computed once and applied to every weight and fuel field through lb.
        var toLb = OfpJson.ToLb(root);
        double? lb(string obj, string field)
        {
            var v = Num(root, obj, field);
            // For example, with a factor of 2, a value of 1234.25 becomes 2468.5, which
            // Math.Round's default round-to-even rule turns into 2468.
            return v is null ? null : Math.Round(v.Value * toLb);
        }

        // When navlog or alternate_navlog is absent, Fixes receives a default JsonElement whose
        // ValueKind is Undefined, and it returns an empty list.
        return new OfpDetails
        {
            OriginName = Str(root, "origin", "name"),
            DestinationName = Str(root, "destination", "name"),
            OriginLat = Num(root, "origin", "pos_lat"),
            OriginLon = Num(root, "origin", "pos_long"),
            DestinationLat = Num(root, "destination", "pos_lat"),
            DestinationLon = Num(root, "destination", "pos_long"),
            AlternateLat = AlternateNum(root, "pos_lat"),
            AlternateLon = AlternateNum(root, "pos_long"),
            ZeroFuelWeightLb = lb("weights", "est_zfw"),
            TakeoffWeightLb = lb("weights", "est_tow"),
            LandingWeightLb = lb("weights", "est_ldw"),
            PayloadLb = lb("weights", "payload"),
            CargoLb = lb("weights", "cargo"),
            MaxTakeoffWeightLb = lb("weights", "max_tow"),
            MaxLandingWeightLb = lb("weights", "max_ldw"),
            MaxZeroFuelWeightLb = lb("weights", "max_zfw"),
            TaxiFuelLb = lb("fuel", "taxi"),
            EnrouteBurnLb = lb("fuel", "enroute_burn"),
            ContingencyFuelLb = lb("fuel", "contingency"),
            AlternateFuelLb = lb("fuel", "alternate_burn"),
            ReserveFuelLb = lb("fuel", "reserve"),
            ExtraFuelLb = lb("fuel", "extra"),
            MinTakeoffFuelLb = lb("fuel", "min_takeoff"),
            PlannedTakeoffFuelLb = lb("fuel", "plan_takeoff"),
            PlannedLandingFuelLb = lb("fuel", "plan_landing"),
            InitialAltitudeFt = Num(root, "general", "initial_altitude"),
            CruiseTasKt = Num(root, "general", "cruise_tas"),
            CruiseProfile = Str(root, "general", "cruise_profile"),
            StepClimbs = Str(root, "general", "stepclimb_string"),
            RouteDistanceNm = Num(root, "general", "route_distance"),
            AirDistanceNm = Num(root, "general", "air_distance"),
            AverageWindComponentKt = Num(root, "general", "avg_wind_comp"),
            AverageTemperatureDeviationC = Num(root, "general", "avg_temp_dev"),
            EnrouteMinutes = Minutes(Str(root, "times", "est_time_enroute")),
            TaxiOutMinutes = Minutes(Str(root, "times", "taxi_out")),
            TaxiInMinutes = Minutes(Str(root, "times", "taxi_in")),
            EstimatedOutUtc = When(Str(root, "times", "est_out")),
            EstimatedOffUtc = When(Str(root, "times", "est_off")),
            EstimatedOnUtc = When(Str(root, "times", "est_on")),
            EstimatedInUtc = When(Str(root, "times", "est_in")),
            Callsign = Str(root, "atc", "callsign"),
            FlightPlanText = Str(root, "atc", "flightplan_text"),
            Airac = Str(root, "params", "airac"),
            Navlog = Fixes(root.TryGetProperty("navlog", out var n) ? n : default),
            AlternateNavlog = Fixes(root.TryGetProperty("alternate_navlog", out var a) ? a : default),
        };
    }

    static List<OfpFix> Fixes(JsonElement navlog)
    {
        // Four shapes are accepted. The first is an object whose "fix" is an array, or a single
        // object that becomes one entry. The second is an array whose first element is itself an
        // array; only that first inner array is read. The third is a plain array of fixes.
        // Anything else yields no entries.
        IEnumerable<JsonElement> fix = navlog.ValueKind switch
        {
            JsonValueKind.Object when navlog.TryGetProperty("fix", out var f) => f.ValueKind switch
            {
                JsonValueKind.Array => f.EnumerateArray(),
                JsonValueKind.Object => [f],
                _ => [],
            },
            JsonValueKind.Array when navlog.EnumerateArray().FirstOrDefault().ValueKind == JsonValueKind.Array
                => navlog.EnumerateArray().First().EnumerateArray(),
            JsonValueKind.Array => navlog.EnumerateArray(),
            _ => Array.Empty<JsonElement>(),
        };

        var fixes = new List<OfpFix>();
        foreach (var f in fix)
        {
            // A fix is skipped when it is not an object or lacks a readable latitude or longitude,
            // so the list can be shorter than the briefing's.
            if (f.ValueKind != JsonValueKind.Object || Dbl(f, "pos_lat") is not { } lat || Dbl(f, "pos_long") is not { } lon)
                continue;
            // A missing ident or name becomes an empty string. The type is lower-cased and the
            // stage upper-cased. is_sid_star counts as true only when it is exactly "1".
            fixes.Add(new OfpFix(
                Field(f, "ident") ?? "",
                Field(f, "name") ?? "",
                lat, lon,
                Dbl(f, "altitude_feet"),
                Dbl(f, "distance"),
                Minutes(Field(f, "time_total")),
                Field(f, "via_airway"),
                Field(f, "type")?.ToLowerInvariant(),
                Field(f, "stage")?.ToUpperInvariant(),
                Field(f, "is_sid_star") == "1",
                Field(f, "frequency"),
                Dbl(f, "wind_dir"),
                Dbl(f, "wind_spd")));
        }

        return fixes;
    }

    /// <summary>
    /// Returns null when OfpJson.Alternate finds no alternate, so both alternate coordinates stay
    /// null together.
    /// </summary>
    static double? AlternateNum(JsonElement root, string field)
        => OfpJson.Alternate(root) is { } alt ? Dbl(alt, field) : null;

    /// <summary>
    /// These wrappers let the initializer in Parse call each OfpJson reader by a short name.
    /// </summary>
    static string? Str(JsonElement root, string obj, string field) => OfpJson.Str(root, obj, field);
    static string? Field(JsonElement o, string field) => OfpJson.Field(o, field);
    static double? Num(JsonElement root, string obj, string field) => OfpJson.Num(root, obj, field);
    static double? Dbl(JsonElement o, string field) => OfpJson.Dbl(o, field);

    /// <summary>"02:24:57" or bare minutes, as simOps sends both.</summary>
    static double? Minutes(string? s) => OfpJson.Duration(s) is { } t
        ? s!.Contains(':') ? t.TotalMinutes : Math.Round(t.TotalMinutes, 1)
        : null;

    /// <summary>
    /// Returns whatever OfpJson.Timestamp yields for the string, including null.
    /// </summary>
    static DateTime? When(string? s) => OfpJson.Timestamp(s);
}
