/*
 * Turns the aircraft data sheet into AircraftType records in one pass. The first CSV row becomes a
 * map from column name to index, and each later row that is not blank is wrapped in a Row that
 * looks cells up by name and parses them with the invariant culture. A missing required column or
 * a blank required cell throws FormatException. The weight columns may be left out of the sheet
 * entirely. Once every row has parsed, a repeated JetCard name rejects the whole sheet.
 */
using System.Globalization;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Seed;

/// <summary>
/// Reads the aircraft data into <see cref="AircraftType"/> rows. Column names are matched
/// case-sensitively and a missing one is an error.
/// </summary>
public static class AircraftTypeCsv
{
    /// <summary>
    /// The basis text is searched for BowEmpty and PayloadFromEmpty as substrings, so one cell can
    /// set both weight flags.
    /// </summary>
    public const string WeightsBasisColumn = "Weights basis";
    /// <summary>The basis value for a figure quoted as the empty (BOW) weight, so payload is derived.</summary>
    public const string BowEmpty = "BOW: empty";
    /// <summary>The basis value for a figure quoted as a payload-from-empty, where crew is counted in.</summary>
    public const string PayloadFromEmpty = "payload: from empty";

    public static IReadOnlyList<AircraftType> Parse(TextReader reader)
    {
        // Rows are pulled lazily, so a CSV quoting error surfaces from MoveNext partway through
        // the loop, not before it.
        using var lines = CsvReader.ReadRows(reader).GetEnumerator();
        if (!lines.MoveNext()) throw new FormatException("Aircraft CSV is empty.");
        // Header names are trimmed and a leading byte-order mark is stripped so the first column
        // still matches; a repeated header name makes ToDictionary throw.
        var columns = lines.Current.Select((name, index) => (name: name.Trim().TrimStart('\uFEFF'), index))
            .ToDictionary(h => h.name, h => h.index, StringComparer.Ordinal);

        var types = new List<AircraftType>();
        var line = 1;
        while (lines.MoveNext())
        {
            line++;
            // Rows whose cells are all blank are skipped but still counted in the line number.
            if (lines.Current.All(string.IsNullOrWhiteSpace)) continue;
            var row = new Row(columns, lines.Current, line);
            var jetCardName = row.Text("JetCard name");
            var weightsBasis = row.OptionalColumnText(WeightsBasisColumn);
            // The id takes only one input from the row, the JetCard name, and that is the same key
            // the check after the loop keeps unique.
            types.Add(new AircraftType
            {
                Id = StableGuid.Create(StableGuid.SeedNamespace, "aircraft-type:" + jetCardName),
                Class = ParseClass(row.Text("Class"), line),
                JetCardName = jetCardName,
                Icao = row.Text("ICAO"),
                ReferenceModel = row.Text("Reference model (figures are for)"),
                InProduction = row.Text("In production"),
                FirstDeliveryYear = row.Int("First delivery"),
                LastDeliveryYear = row.Int("Last delivery"),
                DeliveryYearsBasis = row.OptionalText("Delivery years basis"),
                DeliveryYearsSources = row.OptionalText("Delivery years sources"),
                MinCrew = row.Int("Min crew"),
                MinCrewSource = row.OptionalText("Min crew source"),
                MaxPax = row.Int("Max pax"),
                ExecutiveSeats = row.Int("Executive seats"),
                ExecutiveSeatsSource = row.OptionalText("Executive seats source"),
                RangeNm = row.Number("Range (nm)"),
                RangeBasis = row.OptionalText("Range basis"),
                MaxCruiseKtas = row.Number("Max cruise (KTAS)"),
                CeilingFt = row.Number("Ceiling (ft)"),
                TakeoffFt = row.Number("Takeoff (ft)"),
                TakeoffBasis = row.OptionalText("Takeoff basis"),
                LandingFt = row.Number("Landing (ft)"),
                LandingBasis = row.OptionalText("Landing basis"),
                CabinHeightIn = row.Number("Cabin height (in)"),
                CabinWidthIn = row.Number("Cabin width (in)"),
                CabinLengthIn = row.Number("Cabin length (in)"),
                MtowLb = row.Number("MTOW (lb)"),
                FuelCapacityLb = row.Number("Fuel capacity (lb)"),
                FuelCapacityUsGal = row.Number("Fuel capacity (US gal)"),
                BasicOperatingWeightLb = row.OptionalColumnNumber("Basic operating weight (lb)"),
                BasicOperatingWeightIsEmpty = weightsBasis is not null
                    && weightsBasis.Contains(BowEmpty, StringComparison.Ordinal),
                MaxPayloadLb = row.OptionalColumnNumber("Max payload (lb)"),
                MaxPayloadIncludesCrew = weightsBasis is not null
                    && weightsBasis.Contains(PayloadFromEmpty, StringComparison.Ordinal),
                MaxZeroFuelWeightLb = row.OptionalColumnNumber("Max zero fuel weight (lb)"),
                BaggageCapacityLb = row.OptionalColumnNumber("Baggage capacity (lb)"),
                BaggageVolumeCuFt = row.OptionalColumnNumber("Baggage volume (cu ft)"),
                WeightsBasis = weightsBasis,
                WeightsSource = row.OptionalColumnText("Weights source"),
                StandUpCabin = row.YesNo("Stand-up cabin (≥ 70 in)"),
                JetCardPax = row.Int("JetCard pax"),
                JetCardRangeNm = row.Number("JetCard range (nm)"),
                JetCardCruiseKtas = row.Number("JetCard cruise (KTAS)"),
                JetCardMinRunwayFt = row.Number("JetCard min runway (ft)"),
                JetCardRatePerHour = row.Money("JetCard rate ($/h)"),
                JetCardPriceMillionsUsd = row.Money("JetCard price ($M new)"),
                RangeDiffVsJetCard = row.Number("Range diff vs JetCard"),
                CruiseDiffVsJetCard = row.Number("Cruise diff vs JetCard"),
                SourceType = row.Text("Source type"),
                Sources = row.Text("Sources"),
                Notes = row.OptionalText("Notes") ?? ""
            });
        }

        // This runs only after every row has parsed, so a bad cell is reported before a duplicate;
        // names compare ordinally, so "Citation" and "citation" are distinct.
        var duplicate = types.GroupBy(t => t.JetCardName).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null) throw new FormatException("Aircraft CSV lists \"" + duplicate.Key + "\" more than once.");
        return types;
    }

    /// <summary>
    /// Class text must match exactly, including case and spacing, and anything else throws with the
    /// line number.
    /// </summary>
    static AircraftClass ParseClass(string value, int line) => value switch
    {
        "Piston Single" => AircraftClass.PistonSingle,
        "Piston Twin" => AircraftClass.PistonTwin,
        "Turboprop" => AircraftClass.Turboprop,
        "Very Light Jet" => AircraftClass.VeryLightJet,
        "Light Jet" => AircraftClass.LightJet,
        "Midsize Jet" => AircraftClass.MidsizeJet,
        "Super Midsize Jet" => AircraftClass.SuperMidsizeJet,
        "Large Jet" => AircraftClass.LargeJet,
        "Ultra Long Range Jet" => AircraftClass.UltraLongRangeJet,
        "Regional / Group Charter" => AircraftClass.Regional,
        "VVIP / ACJ / BBJ" => AircraftClass.Vvip,
        _ => throw new FormatException($"Aircraft CSV line {line}: unknown class \"{value}\".")
    };

    /// <summary>
    /// The header map, the cells and the line number are captured once per data row, so every
    /// accessor reports errors against the same line.
    /// </summary>
    readonly struct Row(Dictionary<string, int> header, string[] cells, int line)
    {
        string? Raw(string column)
        {
            // A column missing from the header fails the whole sheet, even for OptionalText; only
            // the OptionalColumn accessors check the header first.
            if (!header.TryGetValue(column, out var index)) throw new FormatException("Aircraft CSV has no \"" + column + "\" column.");
            // A row shorter than the header reads its missing trailing cells as empty, and empty
            // trimmed text becomes null, so blank and absent cells look alike.
            var value = index < cells.Length ? cells[index].Trim() : "";
            return value.Length == 0 ? null : value;
        }

        public string Text(string column) => Raw(column) ?? throw new FormatException($"Aircraft CSV line {line}: \"{column}\" is blank.");
        public string? OptionalText(string column) => Raw(column);
        /// <summary>Like OptionalText, but a column missing from the header gives null rather than an error.</summary>
        public string? OptionalColumnText(string column) => header.ContainsKey(column) ? Raw(column) : null;
        /// <summary>
        /// This parses through Number when the column exists, so a present but malformed cell still
        /// throws.
        /// </summary>
        public double? OptionalColumnNumber(string column) =>
            header.ContainsKey(column) ? Number(column) : null;
        public double? Number(string column)
        {
            var value = Raw(column);
            if (value is null) return null;
            // Exponents such as "1.5e3" are accepted, but thousands separators are not, so "1,000"
            // throws; "NaN" and "Infinity" parse and are then rejected.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
                throw new FormatException($"Aircraft CSV line {line}: \"{column}\" is not a number: \"{value}\".");
            return number;
        }
        public decimal? Money(string column)
        {
            var value = Raw(column);
            if (value is null) return null;
            // The value is parsed as decimal with no currency sign or thousands separator allowed,
            // so "$4,200" throws while "4200" works.
            if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                throw new FormatException($"Aircraft CSV line {line}: \"{column}\" is not a number: \"{value}\".");
            return number;
        }
        public int? Int(string column)
        {
            var number = Number(column);
            if (number is null) return null;
            // Whole values such as "7.0" pass and become 7, while "7.5" throws.
            if (number != Math.Floor(number.Value)) throw new FormatException($"Aircraft CSV line {line}: \"{column}\" should be a whole number: {number}.");
            return (int)number.Value;
        }
        /// <summary>
        /// Case is ignored, so "YES" and "No" both work, and a blank cell gives null.
        /// </summary>
        public bool? YesNo(string column) => Raw(column)?.ToLowerInvariant() switch
        {
            "yes" => true,
            "no" => false,
            null => null,
            var value => throw new FormatException($"Aircraft CSV line {line}: \"{column}\" should be Yes/No: \"{value}\".")
        };
    }
}
