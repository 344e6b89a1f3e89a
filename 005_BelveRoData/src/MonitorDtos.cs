using System;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// One aircraft class as the market monitor shows it.
/// </summary>
/// <param name="Class">The aircraft class being summarised.</param>
/// <param name="Open">Open contracts of that class.</param>
/// <param name="OpenGigs">Of those, how many are gigs.</param>
/// <param name="Posted">Contracts of this class posted.</param>
/// <param name="NpcTaken">Of those, how many an NPC claimed.</param>
/// <param name="Claimed">Contracts claimed by the player.</param>
/// <param name="Expired">Contracts that lapsed unclaimed.</param>
/// <param name="NpcSharePercent">Share of posted contracts an NPC claimed; null when not available.</param>
/// <param name="NpcWaitHours">Hours an NPC-claimed contract waited; null when not available.</param>
/// <param name="MedianPerHour">This class's median per-hour figure; null when not available.</param>
/// <param name="OpenSharePercent">This class's share of the board's open offers.</param>
public sealed record MonitorClassRow(
    AircraftClass Class,
    int Open,
    int OpenGigs,
    int Posted,
    int NpcTaken,
    int Claimed,
    int Expired,
    double? NpcSharePercent,
    double? NpcWaitHours,
    decimal? MedianPerHour,
    double OpenSharePercent);

/// <summary>
/// One polling round's readings for the market-monitor chart — the point in time the row is plotted at plus
/// that round's per-hour rates.
/// </summary>
/// <param name="Utc">The round's poll time, UTC.</param>
/// <param name="OpenMarket">Board contracts open this round.</param>
/// <param name="OpenGigs">Of those, the gigs.</param>
/// <param name="PostedPerHour">Contracts posted per hour.</param>
/// <param name="NpcPerHour">NPC placements per hour.</param>
/// <param name="ExpiredPerHour">Contracts expiring per hour.</param>
/// <param name="ClaimedPerHour">Player claims per hour.</param>
public sealed record MonitorPoint(
    DateTime Utc, int OpenMarket, int OpenGigs,
    double PostedPerHour, double NpcPerHour, double ExpiredPerHour, double ClaimedPerHour);

/// <summary>
/// One advisory line the market monitor shows.
/// </summary>
/// <param name="Tone">The display tone of the message.</param>
/// <param name="Text">The message text.</param>
public sealed record MonitorObservation(string Tone, string Text);

/// <summary>
/// One scanned aircraft model as the model scan shows it.
/// </summary>
/// <param name="TypeName">The matched type name; null when nothing matched.</param>
/// <param name="Rule">Which matching rule produced <paramref name="TypeName"/>.</param>
/// <param name="Designator">The model's designator code.</param>
/// <param name="Problems">Problems found for the model; empty for a clean one.</param>
/// <param name="Enabled">Whether the model is enabled.</param>
/// <param name="Open">The model's submission line.</param>
/// <param name="FlightsTypeName">The type name the match was established from, if any.</param>
public sealed record ModelScanSummary(
    string? TypeName,
    BelveRo.Core.ModelScans.ModelMatchRule Rule,
    string? Designator,
    System.Collections.Generic.IReadOnlyList<string> Problems,
    bool Enabled,
    ModelSubmissionLine Open,
    string? FlightsTypeName = null)
{
    /// <summary>Whether a type name was matched for this model.</summary>
    public bool Known => TypeName is not null;
}
