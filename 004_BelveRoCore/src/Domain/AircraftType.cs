/*
 * Holds one aircraft type as the performance sheet gives it: class, seats, crew, range, speeds,
 * field lengths, cabin size, weights and the JetCard figures it is priced against, with the
 * sources and notes behind each figure. Rows are seeded from data/aircraft_performance.csv.
 */
namespace BelveRo.Core.Domain;

/// <summary>One aircraft type from the performance sheet (<c>src/Seed/AircraftTypeCsv.cs</c>).</summary>
public sealed class AircraftType : Entity
{
    public double? CabinHeightIn { get; set; }
    public double? CabinLengthIn { get; set; }
    public double? CabinWidthIn { get; set; }
    public double? CeilingFt { get; set; }
    public AircraftClass Class { get; set; }
    public double? CruiseDiffVsJetCard { get; set; }
    public string? DeliveryYearsBasis { get; set; }
    public string? DeliveryYearsSources { get; set; }
    public int? FirstDeliveryYear { get; set; }
    public double? FuelCapacityLb { get; set; }
    public double? FuelCapacityUsGal { get; set; }
    public string Icao { get; set; } = "";
    public string InProduction { get; set; } = "";
    public double? JetCardCruiseKtas { get; set; }
    public double? JetCardMinRunwayFt { get; set; }
    public string JetCardName { get; set; } = "";
    public int? JetCardPax { get; set; }
    public decimal? JetCardPriceMillionsUsd { get; set; }
    public double? JetCardRangeNm { get; set; }
    public decimal? JetCardRatePerHour { get; set; }
    public string? LandingBasis { get; set; }
    public double? LandingFt { get; set; }
    public int? LastDeliveryYear { get; set; }
    public double? MaxCruiseKtas { get; set; }
    public int? MaxPax { get; set; }
    public int? MinCrew { get; set; }
    public string? MinCrewSource { get; set; }
    public double? MtowLb { get; set; }
    public string Notes { get; set; } = "";
    public string? RangeBasis { get; set; }
    public double? RangeDiffVsJetCard { get; set; }
    public double? RangeNm { get; set; }
    public string ReferenceModel { get; set; } = "";
    public string SourceType { get; set; } = "";
    public string Sources { get; set; } = "";
    public bool? StandUpCabin { get; set; }
    public string? TakeoffBasis { get; set; }
    public double? TakeoffFt { get; set; }
    public int? ExecutiveSeats { get; set; }
    public string? ExecutiveSeatsSource { get; set; }
    public double? BaggageCapacityLb { get; set; }
    public double? BaggageVolumeCuFt { get; set; }
    public bool BasicOperatingWeightIsEmpty { get; set; }
    public double? BasicOperatingWeightLb { get; set; }
    public bool MaxPayloadIncludesCrew { get; set; }
    public double? MaxPayloadLb { get; set; }
    public double? MaxZeroFuelWeightLb { get; set; }
    public string? WeightsBasis { get; set; }
    public string? WeightsSource { get; set; }

    /// <summary>The type that stands in where none is known.</summary>
    public static AircraftType Default { get; } = new() { JetCardName = "Unknown", Icao = "" };

    /// <summary>The type's name as shown: its name with its ICAO code.</summary>
    public string DisplayName => BelveRo.Core.Fleet.AircraftNames.Display(JetCardName, Icao);
}
