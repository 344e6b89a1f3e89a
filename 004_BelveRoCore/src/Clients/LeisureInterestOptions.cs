/*
 * Holds the tunable settings for scoring how well a trip's places suit a client: settable numbers
 * with starting values and a table of monthly points keyed by character word and place word. It
 * does no work itself; the values come from defaults or from whatever sets them.
 */
namespace BelveRo.Core.Clients;

/// <summary>
/// The settings for how well a trip's places suit a client.
/// </summary>
public sealed class LeisureInterestOptions
{
    public const string FirstApp = "0.2.0-alpha.52";

    /// <summary>
    /// Enabled and the three properties after it have no starting value, so they stay false and
    /// zero unless something sets them.
    /// </summary>
    public bool Enabled { get; set; }
    public double MakingStrengthStep { get; set; }
    public double UnreadFloorShare { get; set; }
    public int FoodCityMinInstitutions { get; set; }
    public double StrengthStep { get; set; } = 2;
    public double GolfPlacePercent { get; set; } = 100;
    public double OwnPlaceFactor { get; set; } = 2;
    public double InSeasonFactor { get; set; } = 2;
    public double MaxPlaceSharePercent { get; set; } = 60;
    public double ArtsNearNm { get; set; } = 30;
    public double CityNearMaxNm { get; set; } = 80;
    public int ArtsFullCount { get; set; } = 3;
    public double ColdHomeLatitude { get; set; } = 35;
    public double WarmPlaceLatitude { get; set; } = 30;
    /// <summary>Character word to place word to points by month.</summary>
    public Dictionary<string, Dictionary<string, int[]>> CharacterMonths { get; set; } = new();
}
