/*
 * Records for ADS-B movement totals per region and each airport's share of them, plus settable
 * options with defaults for airport charter demand estimation.
 */
namespace BelveRo.Core.Market;

// A region's ADS-B movement total and the factor applied to it.
public sealed record AdsbRegion(
    string RegionId, bool Measured, double AnnualMoves, double TotalFactor, bool ByHand);

// One airport's share of a region's total.
public sealed record AdsbAirport(
    string RegionId, string Icao, double Share, bool ByHand);

public sealed class AirportDemandOptions
{
    /// <summary>
    /// False by default, so the estimate is off unless set.
    /// </summary>
    public bool Enabled { get; set; }

    public double GaItinerantShare { get; set; } = 0.33;
    public double HubAirCarrierOps { get; set; } = 100_000;
    public double HubAirTaxiFactor { get; set; } = 0.5;
    public double MaxTargetFactor { get; set; } = 4;
    public double AirTaxiPerBasedJet { get; set; } = 1_000;
    public double MinBasedJets { get; set; } = 10;
    public double FullGaFromBasedJets { get; set; } = 20;
    public double MinGaFactor { get; set; } = 0.25;

    /// <summary>
    /// Defaults of 25 percent and a band of 2 apply when nothing is configured.
    /// </summary>
    public double MaxLossPercent { get; set; } = 25;
    public string TafPageUrl { get; set; } = "https://www.faa.gov/data_research/aviation/taf";
    public string StatCanTableUrl { get; set; } = "https://www150.statcan.gc.ca/t1/wds/rest/getFullTableDownloadCSV/23100298/en";

    public bool Adsb { get; set; } = true;
    public double AdsbBand { get; set; } = 2;

    /// <summary>
    /// Off by default, while Adsb itself defaults on.
    /// </summary>
    public bool AdsbBandLowers { get; set; }
}
