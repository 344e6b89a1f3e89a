// A requested time-for-money agreement: the charter runs long or into the
// next sleep without the operator cutting it, and the firm buys the keeping.
// The kind is kept because loyalty memory and the operator's reputation read
// it (booking.md, operating-costs.md: Rules.ConcessionSlip).
using System;

namespace BelveRo.Core.Domain;

/// <summary>
/// A requested time-for-money agreement on a charter, per stop.
/// </summary>
public sealed class TimeAgreement : Entity
{
    /// <summary>The operator provision: the captain's slip-stamped number (operating-costs.md: ConcessionSlip).</summary>
    public const string Board = "board";

    /// <summary>The charter rebooked instead of staying overnight (bench-settlement.md).</summary>
    public const string Rebook = "rebook";

    /// <summary>The client provision (bench-settlement.md: client provision).</summary>
    public const string ClientAsked = "client";

    /// <summary>The concession granted without payment.</summary>
    public const string Free = "free";

    /// <summary>The concession paid as a credit against the invoice (operating-costs.md).</summary>
    public const string Credit = "credit";

    /// <summary>The concession paid in cash inside the window.</summary>
    public const string Favour = "favour";

    /// <summary>The concession asked back once granted, quoted as a change fee (bench-settlement.md).</summary>
    public const string ChangeFee = "change-fee";

    /// <summary>The refusal path: no envelope, no slip, the charter on its written limits.</summary>
    public const string Declined = "declined";

    /// <summary>Set once the firm has asked and no answer has come (operating-costs.md: ConcessionSlip).</summary>
    public const string Asked = "asked";

    /// <summary>The lapsed-offer row's kind: the offer went cold (booking.md).</summary>
    public const string Lapsed = "lapsed";

    /// <summary>Whether the concession stands: neither declined, still asked, nor lapsed.</summary>
    public bool IsAgreed => Concession is not (Declined or Asked or Lapsed);

    /// <summary>
    /// IsAgreed reads only Concession, by exact string match: with the default Free a new row
    /// already counts as agreed, only Declined, Asked and Lapsed make it false, and Credit, Favour
    /// or ChangeFee all count as agreed.
    /// </summary>
    public Guid CompanyId { get; set; }

    /// <summary>
    /// Kind and Concession are plain strings meant to hold the constants above; Kind defaults to
    /// Board, and FromUtc and ToUtc bound the extra time asked at one Stop.
    /// </summary>
    public Guid TripId { get; set; }

    /// <summary>Who the firm asked.</summary>
    public Guid? ClientId { get; set; }

    /// <summary>The leg stop the request answers (operational-limits.md: the leg's overnight).</summary>
    public int Stop { get; set; }

    /// <summary>The kind of concession asked.</summary>
    public string Kind { get; set; } = Board;

    /// <summary>The answer to the request (bench-settlement.md; operating-costs.md: ConcessionSlip).</summary>
    public string Concession { get; set; } = Free;

    /// <summary>The start of the additional time asked.</summary>
    public DateTime FromUtc { get; set; }

    /// <summary>The end of the additional time asked.</summary>
    public DateTime ToUtc { get; set; }

    /// <summary>The money the agreement is worth (booking.md: concessions).</summary>
    public decimal Amount { get; set; }

    /// <summary>The loyalty the agreement moves (booking.md).</summary>
    public double Loyalty { get; set; }
}
