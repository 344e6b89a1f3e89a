/*
 * Reads the live type additions, model aliases and figure fills from the database without
 * tracking, and turns them into text for the publishing step. The outputs are catalog CSV rows
 * lined up with the existing CSV header by column name, a JetCard names CSV, a costs JSON keyed by
 * type name, a markdown list of approved model matches, and a figures CSV. BuildAsync drives the
 * whole pass, Row renders one aircraft type in the header's column order, and Cell quotes every
 * value it writes. Review notes collect approved types whose ICAO code other types already use.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;
using BelveRo.Core.Seed;

namespace BelveRo.Data;

/// <summary>
/// Builds the files the Github Action commits after an admin has approved one or more models: the
/// grown <c>aircraft.csv</c>, the <c>costs.json</c> it carries, and the review notes that need
/// a human's eyes. Writes no files; the action writes these.
/// </summary>
public static class ModelExport
{
    /// <summary>
    /// Invariant culture keeps numbers and dates the same on any server locale, so a value comes
    /// out as 1.5 rather than 1,5.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Text = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Gives the words the CSV's Class column uses. Row indexes this table directly, so a class
    /// missing here makes Row throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<AircraftClass, string> ClassWords = new()
    {
        [AircraftClass.PistonSingle] = "Piston Single",
        [AircraftClass.PistonTwin] = "Piston Twin",
        [AircraftClass.Turboprop] = "Turboprop",
        [AircraftClass.VeryLightJet] = "Very Light Jet",
        [AircraftClass.LightJet] = "Light Jet",
        [AircraftClass.MidsizeJet] = "Midsize Jet",
        [AircraftClass.SuperMidsizeJet] = "Super Midsize Jet",
        [AircraftClass.LargeJet] = "Large Jet",
        [AircraftClass.UltraLongRangeJet] = "Ultra Long Range Jet",
        [AircraftClass.Regional] = "Regional / Group Charter",
        [AircraftClass.Vvip] = "VVIP / ACJ / BBJ",
    };

    /// <summary>
    /// The whole export. READ-ONLY: it writes nothing and changes nothing in the database.
    /// </summary>
    public static async Task<ModelExportFiles> BuildAsync(
        SaveDbContext db, string aircraftCsvPath, CancellationToken ct = default)
    {
        // Only the first line of the existing CSV is used. The byte-order mark is trimmed so the
        // first column name matches its key in Row. An empty file makes First throw.
        var header = (await File.ReadAllLinesAsync(aircraftCsvPath, ct)).First().TrimStart('\uFEFF');

        // Only live, unremoved additions are exported, sorted by name so the output is stable from
        // one run to the next.
        var additions = await db.TypeAdditions.AsNoTracking()
            .Where(a => a.RemovedUtc == null && a.Live)
            .OrderBy(a => a.TypeName)
            .ToListAsync(ct);
        var names = additions.Select(a => a.TypeName).ToList();

        // When an approved addition's name matches a type the CSV already holds, that is the payload
        // being republished, not a second type: the existing type is written as it stands.
        var existing = await db.AircraftTypes.AsNoTracking()
            .Where(t => names.Contains(t.JetCardName))
            .ToDictionaryAsync(t => t.JetCardName, ct);

        // The output holds the header followed by rows for the additions only; the CSV's other
        // rows are not copied here.
        var csv = new StringBuilder(header).AppendLine();
        // This column list is fixed here and is independent of the catalog CSV header.
        var jetcardnames = new StringBuilder("JetCardName,Powerplant,Engines,TypeRating,Notes,Msfs2024,Msfs2024Model").AppendLine();
        // Ordinal keys mean that names differing only in case stay separate entries.
        var costs = new Dictionary<string, TypeCostOptions>(StringComparer.Ordinal);
        var review = new List<string>();

        foreach (var addition in additions)
        {
            // A type already in the database wins over the addition's draft. If the draft can't be
            // read, the addition is skipped entirely: it gets no CSV row, no names row and no
            // costs entry.
            var type = existing.GetValueOrDefault(addition.TypeName) ?? ModelCatalog.ReadType(addition.DraftJson);
            if (type == null)
                continue;

            // An approved name that shares its ICAO with other types already held: named here,
            // because the admin is the one who can look at both rows.
            var shadowed = await db.AircraftTypes.AsNoTracking()
                .Where(t => t.Icao == type.Icao && t.JetCardName != type.JetCardName)
                .Select(t => t.JetCardName)
                .OrderBy(n => n)
                .ToListAsync(ct);
            // One note per type lists every other type with the same ICAO, in name order.
            if (shadowed.Count > 0)
                review.Add($"{type.JetCardName} shares {type.Icao} with the {string.Join(", ", shadowed)}: once the CSV has it, it joins the ICAO rule, and models sending {type.Icao} may move between those types at the sync (ties go by the title's words). Commit it knowing that.");

            csv.AppendLine(Row(header, type));
            // Each value goes through Cell, and a null TypeRating or ModelName becomes an empty
            // cell.
            jetcardnames.AppendLine(string.Join(',', new[]
            {
                addition.TypeName, addition.Powerplant.ToString(), addition.Engines.ToString(Text),
                addition.TypeRating ?? "", "Added on the server from a scanned model", SimWord(addition.Sim),
                addition.ModelName ?? "",
            }.Select(Cell)));

            // CostsJson that fails to parse, or that parses to null, leaves the type without a
            // costs entry instead of failing the export.
            try
            {
                var options = JsonSerializer.Deserialize<TypeCostOptions>(addition.CostsJson, ModelCatalog.Json);
                if (options != null) costs[addition.TypeName] = options;
            }
            catch (JsonException) { }
        }

        // The count returned later includes every unremoved alias, even those the readme filter
        // below leaves out.
        var aliases = await db.SimModelAliases.AsNoTracking()
            .Where(a => a.RemovedUtc == null)
            .OrderBy(a => a.TypeName).ThenBy(a => a.Title)
            .ToListAsync(ct);
        var readme = new StringBuilder();

        // Only title matches, plus any alias not tied to a submission, are listed. Grouping keeps
        // the name-then-title order, because groups and their elements follow first appearance.
        foreach (var group in aliases.Where(a => a.By == ModelMatchBy.Title || !a.SubmissionId.HasValue)
                                     .GroupBy(a => a.TypeName, StringComparer.Ordinal))
        foreach (var a in group)
            readme.AppendLine(string.Create(Text, $"- **{a.TypeName}:** {(a.NotType ? "not this type: " : "")}{a.ModelName ?? a.Title} (title \"{a.Title}\"){(a.CountsAsSimModel ? $", counts as its sim model ({SimWord(a.Sim)})" : "")}; approved by an admin {a.CreatedUtc:yyyy-MM-dd}."));

        // Lists each unremoved figure fill, one field per row, with its mark.
        var figures = new StringBuilder("JetCardName,Field,Value,Mark").AppendLine();
        foreach (var f in await db.TypeFigureFills.AsNoTracking().Where(f => f.RemovedUtc == null).OrderBy(f => f.TypeName).ToListAsync(ct))
            figures.AppendLine(string.Join(',', new[] { f.TypeName, f.Field.ToString(), f.Value.ToString(Text), f.Mark }.Select(Cell)));

        // Serialized with fresh indented options, not ModelCatalog.Json, so property naming
        // follows the serializer defaults.
        var costsJson = JsonSerializer.Serialize(costs, new JsonSerializerOptions { WriteIndented = true });

        // The counts are of the additions read and the aliases read, not of the rows written;
        // skipped additions still count.
        return new ModelExportFiles(
            csv.ToString(), jetcardnames.ToString(), costsJson, readme.ToString(), figures.ToString(),
            additions.Count, aliases.Count, review);
    }

    /// <summary>The tool's own rendering of the sim a model is.</summary>
    public static string SimWord(SimModel sim) => sim switch
    {
        SimModel.Standard => "Standard",
        SimModel.Native => "Native",
        SimModel.Deluxe => "Deluxe",
        SimModel.PremiumDeluxe => "Premium Deluxe",
        SimModel.Aviator => "Aviator",
        SimModel.AddOn => "Add-on",
        _ => "",
    };

    /// <summary>One row for the CSV, in the header's column order.</summary>
    public static string Row(string header, AircraftType t)
    {
        // These format nullable numbers invariantly, and a null becomes an empty cell.
        string N(double? v) => v is { } x ? x.ToString(Text) : "";
        string I(int? v) => v is { } x ? x.ToString(Text) : "";
        string M(decimal? v) => v is { } x ? x.ToString(Text) : "";
        // Joins the weight flags that are set; with both set, this gives "BOW: empty; payload:
        // from empty". A non-empty result replaces WeightsBasis below.
        var bspec = string.Join("; ", new[]
        {
            t.BasicOperatingWeightIsEmpty ? "BOW: empty" : null,
            t.MaxPayloadIncludesCrew ? "payload: from empty" : null,
        }.OfType<string>());

        // Keys must equal the header's column names exactly after trimming. A header column with
        // no key here gets an empty cell, and a key the header lacks is dropped. A SourceType of
        // "admin" is written as "secondary".
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Class"] = ClassWords[t.Class],
            ["JetCard name"] = t.JetCardName,
            ["ICAO"] = t.Icao,
            ["Reference model (figures are for)"] = t.ReferenceModel,
            ["In production"] = t.InProduction,
            ["First delivery"] = I(t.FirstDeliveryYear),
            ["Last delivery"] = I(t.LastDeliveryYear),
            ["Delivery years basis"] = t.DeliveryYearsBasis ?? "",
            ["Delivery years sources"] = t.DeliveryYearsSources ?? "",
            ["Min crew"] = I(t.MinCrew),
            ["Min crew source"] = t.MinCrewSource ?? "",
            ["Max pax"] = I(t.MaxPax),
            ["Range (nm)"] = N(t.RangeNm),
            ["Range basis"] = t.RangeBasis ?? "",
            ["Max cruise (KTAS)"] = N(t.MaxCruiseKtas),
            ["Ceiling (ft)"] = N(t.CeilingFt),
            ["Takeoff (ft)"] = N(t.TakeoffFt),
            ["Takeoff basis"] = t.TakeoffBasis ?? "",
            ["Landing (ft)"] = N(t.LandingFt),
            ["Landing basis"] = t.LandingBasis ?? "",
            ["MTOW (lb)"] = N(t.MtowLb),
            ["Fuel capacity (lb)"] = N(t.FuelCapacityLb),
            ["Fuel capacity (US gal)"] = N(t.FuelCapacityUsGal),
            ["Basic operating weight (lb)"] = N(t.BasicOperatingWeightLb),
            ["Max payload (lb)"] = N(t.MaxPayloadLb),
            ["Max zero fuel weight (lb)"] = N(t.MaxZeroFuelWeightLb),
            ["Weights basis"] = bspec.Length > 0 ? bspec : t.WeightsBasis ?? "",
            ["Weights source"] = t.WeightsSource ?? "",
            ["JetCard price ($M new)"] = M(t.JetCardPriceMillionsUsd),
            ["Executive seats"] = I(t.ExecutiveSeats),
            ["Executive seats source"] = t.ExecutiveSeatsSource ?? "",
            ["Source type"] = t.SourceType == "admin" ? "secondary" : t.SourceType,
            ["Sources"] = t.Sources,
            ["Notes"] = t.Notes,
        };

        // The header's order decides the order of the cells, so columns can be reordered in the
        // CSV without changing this code.
        return string.Join(',', Columns(header).Select(c => Cell(values.GetValueOrDefault(c, ""))));
    }

    /// <summary>The columns a CSV header names, quotes off, for lining the tool's figures up with them by name.</summary>
    private static IEnumerable<string> Columns(string header) =>
        CsvReader.ReadRows(new StringReader(header)).First().Select(c => c.Trim());

    /// <summary>CSV cell escaping.</summary>
    private static string Cell(string s)
    {
        // Values with no quote, comma or line break are written as they are.
        if (s.IndexOfAny(['"', ',', '\n', '\r']) < 0) return s;

        // Embedded quotes are doubled inside the wrapping quotes, so a"b becomes "a""b".
        return "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
