/*
 * Immutable records for founding an airline company and reporting its details; the airline code,
 * callsign and average reputation may be absent.
 */
namespace BelveRo.Contracts;

public sealed record CreateCompanyRequest(
    string Name,
    string HomeBaseIcao,
    string? AirlineCode = null,
    string? TelephonyCallsign = null);

public sealed record CompanyResponse(
    Guid Id,
    string Name,
    string HomeBaseIcao,
    string? AirlineCode,
    string? TelephonyCallsign,
    decimal Cash,
    int Aircraft,
    DateTime CreatedUtc,
    double? AverageReputation = null);
