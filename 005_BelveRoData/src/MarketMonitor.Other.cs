/*
 * Another version's monitor rows (a class tally by LastClass, a chart point of useful and faithful
 * shares, a cited observation), moved here from MarketMonitor.cs; MonitorDtos.cs holds this
 * version's MonitorClassRow, MonitorPoint and MonitorObservation.
 */
using BelveRo.Core;

namespace BelveRo.Data;

/// <param name="Examples">The quotes behind the tally; empty when there are none.</param>
public sealed record MonitorClassRow(
    LastClass Class,
    int Count,
    double AverageUseful,
    double AverageFaithfulness,
    double Share,
    IReadOnlyList<string>? Examples = null);

/// <summary>
/// The six trailing metrics default to zero, so a point built with only the first four arguments
/// reports zero for each of them, indistinguishable from a measured zero.
/// </summary>
public sealed record MonitorPoint(
    DateTime UpdatedUtc, double Useful, double Faithfulness, double Share,
    double Accurate = 0, double Optimised = 0, double Served = 0,
    int ClearedPerHour = 0, int AnalystCleared = 0);

/// <summary>One observation kind seen in the report window.</summary>
/// <param name="Count">instances within the window</param>
/// <param name="TriggerQuote">a representative quote from one instance of the kind</param>
/// <param name="LatestErf">the most recent instance of the kind in the window</param>
public sealed record MonitorObservation(
    string DocId,
    string Lane,
    string RuleCitation,
    string KeySentence,
    int Count,
    string TriggerQuote,
    string LatestErf,
    bool Active = true);
