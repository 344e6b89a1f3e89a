namespace BelveRo.Data;

/// <summary>
/// A pending client move offered to the player: its terms, the fee, and the
/// loyalty effect of accepting or declining it.
/// </summary>
public sealed record ClientMoveView(
    Guid Id,
    Guid TripId,
    string ClientName,
    Guid? ClientId,
    string Route,
    DateTime FromUtc,
    DateTime ToUtc,
    DateTime AnswerByUtc,
    double FeePercent,
    decimal FeeUsd,
    double AcceptLoyalty,
    double DeclineLoyalty,
    string? Clash = null);
