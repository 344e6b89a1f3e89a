/*
 * Gathers everything the field analysis needs for one destination code in one pass, and returns it
 * as a single FieldInputs value. It normalises the code, then reads the geography and the client
 * data, and resolves the airport's region once. That region drives everything after it: season
 * days and the demand read are computed only when a region is found, and otherwise stay null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;

namespace BelveRo.Data;

/// <summary>The real charter-board data read: geography, the seasonal lens, and the society, composed from curated
/// JSON and the per-save export files.</summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>Gathers the destination's airport and its world, the client society around it, and the airport's
    /// season days and the seasonal demand read, in one pass. The airport's region resolves once, here, and the
    /// three region-keyed pieces (the season days, the demand map, and the airport's seasonal demand) share it.</summary>
    internal async Task<FieldInputs> FieldInputsAsync(string icao, CancellationToken ct)
    {
        // The == comparisons below are exact matches, so trimming and upper-casing lets input like
        // " egll" find "EGLL".
        icao = icao.Trim().ToUpperInvariant();
        var geo = await GeoAsync(ct);
        var airport = geo.Curated.FirstOrDefault(a => a.Icao == icao);
        // A missing key leaves Reachable null rather than empty, so callers can tell an unknown
        // airport from one that nothing reaches.
        var reachable = geo.Characters.TryGetValue(icao, out var r) ? r : null;

        // The client data may be null, in which case institutions and teams become empty lists and
        // region stays null.
        var data = LoadClientData();
        var institutions = data?.Institutions.Where(i => i.AirportIcao == icao).ToList()
            ?? new List<Institution>();
        var teams = data?.Teams.Where(t => t.AirportIcao == icao).ToList()
            ?? new List<Team>();

        var regionId = await RegionIdAsync(icao, ct);
        // A region needs both a resolved id and a matching entry in the loaded client data; if
        // either is missing, the region-keyed steps are skipped.
        var region = regionId is not null ? data?.Regions.FirstOrDefault(r => r.Id == regionId) : null;

        (int Current, int Previous, double Change, bool InsufficientHistory)? fieldDemand = null;
        double[]? seasonDays = null;
        if (region is not null)
        {
            seasonDays = SeasonOf(region, geo);

            if (data is not null)
            {
                // Only the ICAO codes of the region's origins are passed, and FieldDemand reads
                // this destination's figures for those origins out of the demand map built across
                // all regions.
                var origins = RegionOrigins(region, geo).Select(o => o.Icao).ToList();
                var demand = await DemandMapAsync(data.Regions, geo, ct);
                fieldDemand = FieldDemand(icao, origins, demand);
            }
        }

        // InSeasonWeight comes from configuration, so it is the same for every destination.
        return new FieldInputs(
            airport,
            reachable,
            _options.InSeasonWeightFactor,
            institutions,
            teams,
            region,
            seasonDays,
            fieldDemand);
    }
}
