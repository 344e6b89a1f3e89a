/*
 * Another version's ClientTripLine and ClientTie, moved here from ClientCard.cs; FirmView.cs and ClientTie.cs hold this version's, which ClientService builds.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>One row of a client's trip history, shaped for the card.</summary>
public sealed record ClientTripLine(Guid Id, string TripNumber, string Operator, string Status,
    string? Pickup, string? Destination, decimal Quoted, DateTime CreatedAt);

/// <summary>One of the caller's relationships that touches this client.</summary>
public sealed record ClientTie(Guid Id, string EmployeeNumber, string Relationship,
    string? EmailAddress, string? PhoneNumber);
