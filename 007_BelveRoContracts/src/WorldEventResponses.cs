/*
 * Immutable records that carry a charter job's route, legs, timing, pricing, client, cause and
 * operator details, plus a wrapper pairing a job with a region identifier.
 */
using System;
using System.Collections.Generic;

namespace BelveRo.Contracts
{
    /// <summary>
    /// Positional record with value equality. Only MarketPercent and MarketNote have defaults, so
    /// callers may omit those two, which then stay null.
    /// </summary>
    public sealed record JobResponse(
        Guid Id,
        string Status,
        string Type,
        string OriginIcao,
        string DestinationIcao,
        IReadOnlyList<JobLegResponse> Legs,
        int Pax,
        string MinClass,
        DateTime DepartureWindowStartUtc,
        DateTime DepartureWindowEndUtc,
        DateTime? DeadlineUtc,
        DateTime PostedUtc,
        DateTime? ExpiresUtc,
        double DistanceNm,
        double EstimatedBlockHours,
        decimal Price,
        decimal PayoutPercent,
        string ClientName,
        string ClientCompany,
        string ClientGroup,
        string? EventName,
        string? EventTier,
        string? WeatherCause,
        bool IsFreelance,
        string? OperatorName,
        string? OperatorAircraftType,
        string? TakenByOperatorName,
        decimal? DemandPercent,
        string? DemandNote,
        decimal? MarketPercent = null,
        string? MarketNote = null);

    /// <summary>
    /// Nests a whole JobResponse under a region id string.
    /// </summary>
    public sealed record EventJobResponse(string RegionId, JobResponse Job);
}
