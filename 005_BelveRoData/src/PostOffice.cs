namespace BelveRo.Data;

/// <summary>An offer to pass a booked flight on to another operator.</summary>
public sealed record PassOnOfferInfo(
    Guid Id,
    /// <summary>The operator on the other end.</summary>
    Guid OperatorId,

    string OperatorName,
    string Standing,
    string Reason,
    string Summary,

    /// <summary>ICAO identifier of the origin airport.</summary>
    string FromIcao,

    /// <summary>ICAO identifier of the destination airport.</summary>
    string ToIcao,

    DateTime DepartsUtc,
    int Pax,
    decimal Price,
    DateTime ExpiresUtc,
    Core.Operators.PassOnStatus Status,
    decimal MissFee,
    string MissCost,
    string Hold,
    IReadOnlyList<PassOnAircraft> Aircraft);

/// <summary>Outcome of a pass-on action, with a message for the player.</summary>
public sealed record PassOnResult(bool Done, string Message);
