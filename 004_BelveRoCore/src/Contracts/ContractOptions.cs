using System;
using System.Collections.Generic;

namespace BelveRo.Core.Contracts;

/// <summary>
/// <c>Contracts</c> options: standing whole-boat charter contracts.
/// <c>Enabled</c> is the on/off switch for the whole system.
/// </summary>
public sealed class ContractOptions
{
    /// <summary>
    /// Names the settings section, matching the Contracts name in the class summary. Because it is
    /// a const, its value is copied into every caller at compile time, so a change here reaches
    /// code in other assemblies only after that code is rebuilt.
    /// </summary>
    public const string SectionName = "Contracts";

    /// <summary>The overall on/off switch for standing contracts.</summary>
    public bool Enabled { get; set; }

    /// <summary>The discount a standing contract offers off the prevailing
    /// spot rate.</summary>
    public double DiscountPercent { get; set; }

    /// <summary>Game-days after a deal is signed before its first leg.</summary>
    public double FirstLegAfterDays { get; set; }

    /// <summary>Minimum loyalty a firm direct offer is made to.</summary>
    public double DirectOfferMinLoyalty { get; set; }

    /// <summary>How long a firm direct offer stays at its firm figure before
    /// the job opens to a tender window.</summary>
    public double DirectOfferHours { get; set; }

    /// <summary>Each week of loyalty lifts the firm direct offer's effective
    /// base rate by this fraction.</summary>
    public double DirectOfferPercentPerWeek { get; set; }

    /// <summary>How long an opened (tender) job stays on charter postings
    /// before its offer is withdrawn.</summary>
    public double TenderHours { get; set; }

    /// <summary>Each leg's first posting lands this many game-days before its
    /// charter window opens.</summary>
    public double BookDaysAhead { get; set; }

    /// <summary>Penalty for a missed leg, as a percent of the leg's charter
    /// rate.</summary>
    public decimal MissedPenaltyPercent { get; set; }

    /// <summary>House loyalty lost for missing one's own period.</summary>
    public double MissedLoyalty { get; set; }

    /// <summary>Minimum notice (hours before a leg's window opens) for a
    /// noticed cancel.</summary>
    public double NoticeHours { get; set; }

    /// <summary>The noticed cancel fee, as a percent of the leg's own charter
    /// rate. Requires notice — see <see cref="NoticeHours"/>.</summary>
    public decimal NoticedCancelPenaltyPercent { get; set; }

    /// <summary>House loyalty lost for a noticed cancel.</summary>
    public double NoticedCancelLoyalty { get; set; }

    /// <summary>Number of missed legs in a row after which the house tries to
    /// close the contract.</summary>
    public int EndAfterMissed { get; set; }

    // --- ContractRenewal ---

    /// <summary>How far ahead of a leg's window opening the renewal dialogue
    /// opens.</summary>
    public double RenewalOfferDaysBefore { get; set; }

    /// <summary>Flat renewal premium for a party agreeing on time.</summary>
    public double RenewalOnTimePercent { get; set; }

    /// <summary>Comfort ceiling for a straight renewal.</summary>
    public double RenewalMaxComfort { get; set; }

    /// <summary>After a refused (closed) dialogue, the renewal stands down for
    /// this long (game days).</summary>
    public double KeepClosedDays { get; set; }

    // --- ContractRedeployment ---

    /// <summary>Distance (nm) within which a displaced contract boat is
    /// shown.</summary>
    public double ShowWithinNm { get; set; }

    /// <summary>Term lengths, in weeks, a contract may run for.</summary>
    public int[] TermWeeks { get; set; } = Array.Empty<int>();

    /// <summary>Sizing for the neighbour shuttle posting.</summary>
    public ShuttleOptions Shuttle { get; set; } = new();

    // --- ContractSeason ---

    /// <summary>Season-contract settings.</summary>
    public SeasonOptions Season { get; set; } = new();

    // --- ContractRenewal raise ladder ---

    /// <summary>Ascending rate-uplift fractions, one per consecutive
    /// renewal already run (round 1 takes index 0).</summary>
    public double[] RenewalRaisePercent { get; set; } = Array.Empty<double>();

    /// <summary>Renewal-letter wording.</summary>
    public ContractNewsOptions News { get; set; } = new();
}

/// <summary>Sizing for the shuttle runner: which empty hulls are posted,
/// with what distance gate, and how many posts per cycle.</summary>
public sealed class ShuttleOptions
{
    /// <summary>Empty hulls posted per cycle.</summary>
    public int MaxPostsPerRun { get; set; }

    /// <summary>Per-size target effective delta.</summary>
    public System.Collections.Generic.Dictionary<string, double> OpenBySize { get; set; } = new();

    /// <summary>Hard ceiling on the empty-hull haul's port distance (nm).</summary>
    public double MaxNm { get; set; }

    /// <summary>Day-return per-head rate multiplier.</summary>
    public double DayReturnPercent { get; set; }

    /// <summary>Two-day trip rate multiplier.</summary>
    public double TwoDaysPercent { get; set; }

    /// <summary>Day-return minimum hours spent at the destination.</summary>
    public double DayReturnMinHoursThere { get; set; }

    /// <summary>Local hours for the out leg.</summary>
    public double[] OutLocalHours { get; set; } = Array.Empty<double>();

    /// <summary>Local hours for the back leg.</summary>
    public double[] BackLocalHours { get; set; } = Array.Empty<double>();
}

/// <summary>
/// Season-contract charters for teams.
/// </summary>
public sealed class SeasonOptions
{
    /// <summary>Per-team season commitment, as a percent per week.</summary>
    public double TeamPercentPerWeek { get; set; }

    /// <summary>Game-count floor for a contract to read as a season
    /// charter at all.</summary>
    public int MinGames { get; set; }

    /// <summary>Largest gap, in days, between games of one road trip.</summary>
    public double RoadTripMaxGapDays { get; set; }

    /// <summary>Whole weeks in which the season opener runs.</summary>
    public int[] Weeks { get; set; } = Array.Empty<int>();
}
