using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;

namespace BelveRo.Data;

/// <summary>One row in the find-a-pilot results.</summary>
public sealed record CandidateMatch(
    CrewView View,
    double? DistanceNm,
    decimal TicketUsd,
    double TicketHours,
    ModelFit Fit = ModelFit.No,
    string? Course = null,
    string? RelocateToIcao = null,
    decimal RelocationUsd = 0m);

/// <summary>Everything the CrewSearch view shows: one page of matches plus where we searched from.</summary>
public sealed record CrewSearchResult(
    IReadOnlyList<CandidateMatch> Rows,
    int Total,
    int Page,
    int PageSize,
    string? FromIcao,
    double NearNm = 0d);
