using System;
using System.Collections.Generic;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Clients;

/// <summary>
/// The late-notice card for a trip. <see cref="ClientName"/> is the charterer, the headline subject
/// of the trip. It is a pure view model: no I/O, no randomness.
/// </summary>
public sealed record LateCard(
    Guid TripId, string ClientName, Guid? ClientId, string TellName, bool TellAssistant,
    string Rapport, double RapportPoints, string? Channel,
    IReadOnlyList<StopForecast> Stops, StopForecast Late,
    DateTime? DefaultUtc, int LeadMinutes, string LeadName, double LeadSharePercent,
    IReadOnlyList<RemedyStatus> Remedies, IReadOnlyList<LateNoticeView> Sent,
    double LateLoyalty, double LateReputation, string Blocked,
    string? MoveOdds = null, string? MoveBlocked = null,
    double? NoticeSharePercent = null,
    DateTime? NoShowLimitUtc = null,
    DateTime? NoShowByUtc = null,
    bool IsBooking = false,
    DateTime? LatestUtc = null
);
