using Microsoft.EntityFrameworkCore;
using BelveRo.Core;

namespace BelveRo.Data;

/// <summary>What dark capacity would cost. One trip, every
/// operator that could cover it, quoted through the same rate card the broker's
/// own tails go out at - so a charter is comparable to a tail rather than a
/// separate study with its own assumptions.</summary>
public sealed record SubcharterOffer(
    Guid OperatorId, string OperatorName, string Style,
    Guid OperatorAircraftId, string Registration, string TypeName,
    string AtIcao, double PositioningNm, DateTime AtOriginUtc,
    bool ClassUp,
    string Punctuality,
    decimal Quote, decimal Net, IReadOnlyList<string> Warnings,
    string? Standing = null, string? StandingTerm = null);

/// <summary>The wet-lease / trip-leasing cost of covering a trip with dark
/// capacity from charter operators: build the trip twice, buy it from outside,
/// compare with the tail line.</summary>
public sealed record SubcharterTerms(
    Guid TripId, string Route, string Blocker,
    decimal Price, decimal MissFee, string MissCost, decimal CancelFee, string CancelCost,
    IReadOnlyList<SubcharterOffer> Offers, string? Note = null);
