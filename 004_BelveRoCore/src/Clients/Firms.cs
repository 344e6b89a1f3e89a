/*
 * Holds the account settings and two records that describe firms. The settings take defaults from
 * their property initialisers. The three range properties pass a configured pair through only when
 * it has two ascending numbers, and otherwise fall back to fixed bounds. FirmShare bundles one
 * firm's trip inputs, with the whole network's people used in place of the firm's own when
 * present. FirmChange records one change on an account.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Core.Clients;

/// <summary>
/// Networks and News nest further option objects, and each is created by default so it is never
/// null.
/// </summary>
public sealed class AccountsOptions
{
    /// <summary>
    /// This is the section name these options are grouped under.
    /// </summary>
    public const string SectionName = "Accounts";

    /// <summary>
    /// Defaults to false, the value of bool.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary><see cref="MaxTravellers"/> when it holds two ascending numbers, otherwise 2 to 6.</summary>
    public int[] MaxTravellersRange =>
        MaxTravellers is { Length: 2 } t && t[1] >= t[0] ? MaxTravellers : [2, 6];

    /// <summary><see cref="BoardTravellers"/> when it holds two ascending numbers, otherwise 2 to 4.</summary>
    public int[] BoardRange =>
        BoardTravellers is { Length: 2 } b && b[1] >= b[0] ? BoardTravellers : [2, 4];

    /// <summary><see cref="OfficeNm"/> when it holds two ascending numbers, otherwise 300 to 1200.</summary>
    public double[] OfficeRange =>
        OfficeNm is { Length: 2 } n && n[1] >= n[0] ? OfficeNm : [300d, 1200d];

    /// <summary>
    /// The default is 2.
    /// </summary>
    public int OpensAtTravellers { get; set; } = 2;

    /// <summary>
    /// A point value and a threshold on the same scale, 5 and 40 by default.
    /// </summary>
    public double PointsPerOtherLoyal { get; set; } = 5;
    public double LoyalAt { get; set; } = 40;

    /// <summary>
    /// The raw pairs are empty by default, so each range property falls back until a pair is set. A
    /// pair such as [6, 2], or a single number such as [3], also falls back to [2, 6].
    /// </summary>
    public int[] MaxTravellers { get; set; } = [];
    public double IntroduceFrom { get; set; } = 60;
    public double IntroduceChancePercent { get; set; } = 15;
    public int IntroduceCooldownDays { get; set; } = 45;
    /// <summary>
    /// By default the level where Preferred is lost (70) sits below the level where it is given
    /// (80).
    /// </summary>
    public double PreferredFrom { get; set; } = 80;
    public double PreferredLostBelow { get; set; } = 70;
    public double PreferredFirstPercent { get; set; } = 25;
    /// <summary>
    /// This is read through BoardRange, which falls back to 2 to 4.
    /// </summary>
    public int[] BoardTravellers { get; set; } = [];
    public double PreferredFirstHours { get; set; } = 2;
    public int OffsiteDays { get; set; } = 2;
    public int OffsitePerYear { get; set; } = 1;
    public double OfficePercentPerYear { get; set; } = 5;
    public double TakeoverPercentPerYear { get; set; } = 2.5;
    public double FirmDateFirstHours { get; set; } = 6;
    /// <summary>
    /// This is read through OfficeRange, which falls back to 300 to 1200.
    /// </summary>
    public double[] OfficeNm { get; set; } = [];
    public int MaxCatchUpMonths { get; set; } = 6;
    public bool SharedDates { get; set; } = true;
    /// <summary>
    /// Network settings nest here and start as a fresh FirmNetworkOptions.
    /// </summary>
    public FirmNetworkOptions Networks { get; set; } = new();

    /// <summary>
    /// ShuttleFrom, AtRiskFrom and the others below share the 0 to 100 style scale of the
    /// thresholds above.
    /// </summary>
    public double ShuttleFrom { get; set; } = 70;
    public int ShuttleFirmsPerRun { get; set; } = 25;
    public double AtRiskFrom { get; set; } = 60;
    public double AtRiskDays { get; set; } = 60;
    /// <summary>A supplier leaves an account after losing this many trips running.</summary>
    public int KeepTrips { get; set; } = 3;
    /// <summary>
    /// These are plain defaults and are not checked against each other.
    /// </summary>
    public double LostLoyalty { get; set; } = 15;
    public double LapseAfterHours { get; set; } = 24;
    public double AtRiskCourtingFactor { get; set; } = 2;
    public double AccountPlayPercent { get; set; } = 50;
    public bool CourtAccounts { get; set; } = true;
    /// <summary>
    /// The news options start with Weight 45 set in the initialiser, not with NewsPosterOptions'
    /// own default.
    /// </summary>
    public NewsPosterOptions News { get; set; } = new() { Weight = 45 };
}

/// <summary>
/// The firm's lives as one trip: who travels from headquarters and from its offsite, under which account options,
/// and the network it belongs to, if any.
/// </summary>
public sealed record FirmShare(
    Guid FirmId,
    string      HqIcao,
    IReadOnlyList<Guid> TravellerIds,
    string      OffsiteIcao,
    AccountsOptions Accounts,
    NetworkShare Network = null,
    /// <summary>Every office's travellers for this trip, when the whole network is drawn as one table.</summary>
    IReadOnlyList<Guid> NetworkPeople = null)
{
    /// <summary>The whole network's people when drawn, otherwise the firm's own travellers.</summary>
    public IReadOnlyList<Guid> NetworkTravellers => NetworkPeople ?? TravellerIds;
}

/// <summary>One state change on a firm's account: its kind, when it happened, the line it reads as, and optionally
/// the airport, the parent and the place it concerns.</summary>
public sealed record FirmChange(
    FirmChangeKind Kind,
    DateTime AtUtc,
    string Line,
    string Icao = null,
    String Parent = null,
    string Place = null);
