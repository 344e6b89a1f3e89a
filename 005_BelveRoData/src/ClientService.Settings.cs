/*
 * Builds the settings JSON sent to the client app. Write walks the Sections table and asks the
 * caller's lookup for each section object by type. It passes each object through ForClient, which
 * copies only the fields the client may see, and serializes it with shared options. Economy is
 * trimmed twice: ForClient keeps just two trace values in FlightChecks, and Write then removes any
 * serialized FlightChecks key not listed in FlightCheckKeys. Sections ForClient does not match are
 * serialized as given.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BelveRo.Core.Airports;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public static class ClientSettings
{
    public const string Route = "settings";

    /// <summary>
    /// The lookup is called once per Sections entry, and root gets its keys in table order.
    /// </summary>
    public static JsonObject Write(Func<Type, object> section)
    {
        var root = new JsonObject();
        foreach (var (key, type) in Sections)
        {
            // Serializing against the table's type rather than the runtime type means only members
            // declared on that type are written.
            var node = JsonSerializer.SerializeToNode(ForClient(section(type)), type, Json);
            // For example, a serialized FlightChecks holding the two trace keys plus a third key
            // keeps only the two trace keys.
            if (node is JsonObject obj && type == typeof(BelveRo.Core.Economy.EconomyOptions)
                && obj["FlightChecks"] is JsonObject checks)
            {
                // ToList collects the names first, so the JsonObject is not changed while it is
                // being enumerated.
                foreach (var name in checks.Select(p => p.Key).Where(k => !FlightCheckKeys.Contains(k)).ToList())
                    checks.Remove(name);
            }
            root[key] = node;
        }
        return root;
    }

    /// <summary>
    /// Matched types get a fresh instance, so the caller's object is left unchanged, while any
    /// other section is returned as the same reference.
    /// </summary>
    public static object ForClient(object section)
    {
        // Only the Enabled flag, the Wifi coverage percent and the Galley class threshold are
        // copied; every other property keeps the defaults of the new objects.
        if (section is CabinOptions cab)
            return new CabinOptions { Enabled = cab.Enabled, Wifi = new WifiOptions { MetCoveredPercent = cab.Wifi.MetCoveredPercent },
                Galley = new GalleyOptions { IncludedFromClass = cab.Galley.IncludedFromClass } };
        if (section is BelveRo.Core.ModelScans.ModelOptions modelScan)
            return new BelveRo.Core.ModelScans.ModelOptions { Enabled = modelScan.Enabled };
        if (section is BelveRo.Core.Airports.CityProfileOptions cityProfile)
            return new BelveRo.Core.Airports.CityProfileOptions { Enabled = cityProfile.Enabled };
        if (section is BelveRo.Core.Trips.TimeTalkOptions timeTalk)
            return new BelveRo.Core.Trips.TimeTalkOptions
            {
                Enabled = timeTalk.Enabled,
                Positioning = new BelveRo.Core.Trips.PositioningPlanOptions { Enabled = timeTalk.Positioning.Enabled },
                ClientMoves = new BelveRo.Core.Trips.ClientMoveOptions { Enabled = timeTalk.ClientMoves.Enabled },
            };
        if (section is BelveRo.Core.Economy.EconomyOptions econ)
            return WithTraceChecksOnly(econ);
        return section;
    }

    /// <summary>
    /// Copies every public read/write property by reflection, then replaces FlightChecks with a new
    /// object so the input's FlightChecks is left untouched.
    /// </summary>
    static BelveRo.Core.Economy.EconomyOptions WithTraceChecksOnly(BelveRo.Core.Economy.EconomyOptions e)
    {
        var d = new BelveRo.Core.Economy.EconomyOptions();
        // Indexers are skipped because GetValue without index arguments cannot read them. Copied
        // reference values are shared with the original rather than cloned.
        foreach (var p in typeof(BelveRo.Core.Economy.EconomyOptions).GetProperties()
            .Where(p => p is { CanRead: true, CanWrite: true } && p.GetIndexParameters().Length == 0))
            p.SetValue(d, p.GetValue(e));
        d.FlightChecks = new BelveRo.Core.Economy.FlightCheckOptions
        {
            TraceIntervalSeconds = e.FlightChecks.TraceIntervalSeconds,
            TraceTouchdownWindowSeconds = e.FlightChecks.TraceTouchdownWindowSeconds,
        };
        return d;
    }

    public static IReadOnlyList<(string Key, Type Type)> Sections { get; } =
    [
        ("Economy", typeof(BelveRo.Core.Economy.EconomyOptions)),
        ("Tracking", typeof(BelveRo.Core.Tracking.TrackingOptions)),
        ("Charters", typeof(CharterOptions)),
        ("AirportTiers", typeof(BelveRo.Core.Fuel.AirportTierOptions)),
        ("Ratings", typeof(BelveRo.Core.Pilot.RatingOptions)),
        ("Finance", typeof(BelveRo.Core.Finance.FinanceOptions)),
        ("Fleet", typeof(BelveRo.Core.Fleet.FleetOptions)),
        ("Maintenance", typeof(BelveRo.Core.Maintenance.MaintenanceOptions)),
        ("Crew", typeof(BelveRo.Core.Crew.CrewOptions)),
        ("Facilities", typeof(BelveRo.Core.Facilities.FacilityOptions)),
        ("Reputation", typeof(BelveRo.Core.Reputation.ReputationOptions)),
        ("Weather", typeof(BelveRo.Core.Weather.WeatherOptions)),
        ("Events", typeof(BelveRo.Core.Events.EventOptions)),
        ("Vatsim", typeof(BelveRo.Core.Vatsim.VatsimOptions)),
        ("Cabin", typeof(BelveRo.Core.Cabin.CabinOptions)),
        ("Inflight", typeof(BelveRo.Core.Inflight.InflightOptions)),
        ("RampTraffic", typeof(BelveRo.Core.Ramp.RampTrafficOptions)),
        ("ClientCancels", typeof(BelveRo.Core.Clients.ClientCancelOptions)),
        ("Models", typeof(BelveRo.Core.ModelScans.ModelOptions)),
        ("MapLayers", typeof(BelveRo.Core.Maps.MapLayerOptions)),
        ("TimeTalks", typeof(BelveRo.Core.Trips.TimeTalkOptions)),
        ("CityProfiles", typeof(BelveRo.Core.Airports.CityProfileOptions)),
    ];

    /// <summary>
    /// Null properties are left out, and enums are written as their names.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// Write uses this list to filter the serialized FlightChecks.
    /// </summary>
    public static IReadOnlyList<string> FlightCheckKeys { get; } = ["TraceIntervalSeconds", "TraceTouchdownWindowSeconds"];
}
