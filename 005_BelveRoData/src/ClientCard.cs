using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>The open-complaint panel as the client card reads it.</summary>
public sealed record ClientComplaintView(Guid Id, string Line, DateTime RaisedUtc,
    DateTime AnswerByUtc, decimal Refund, decimal Credit, ComplaintAnswer Answer,
    decimal CreditLeft, DateTime? CreditUntilUtc, double RefundLoyalty, double CreditLoyalty);

/// <summary>
/// One client, read the way the card needs it.
/// </summary>
public sealed record ClientCard(
    Client Client,
    ClientRelation Relation,
    bool Booked,
    IReadOnlyList<ClientTripLine> Trips,
    IReadOnlyList<Trip> OpenJobs,
    IReadOnlyList<ClientTie>? Ties = null,
    ClientMemory? Memory = null,
    ClientComplaintView? Complaint = null,
    IReadOnlyList<ClientDate>? Calendar = null,
    string? Discretion = null,
    string? WealthBand = null,
    IReadOnlyList<IntelRow>? Intel = null,
    IReadOnlyList<IntelRow>? Life = null,
    IReadOnlyList<GestureOffer>? Gestures = null,
    string? Rapport = null,
    IReadOnlyList<StyleFact>? Styles = null,
    IReadOnlyList<string>? Now = null,
    IReadOnlyList<string>? Abroad = null);
