using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// One charter program as the player sees it — a posted advertisement, a live
/// multi-year program, or a finished one. Everything the Acquisitions page, the
/// agreement desk and a firm's dossier share.
/// </summary>
public sealed record AgreementView(
    Guid Id,
    string FirmName,
    string HqIcao,
    AgreementStatus Status,
    string ClassTag,          // "Jet" / "Turboprop"
    string Volume,            // "1.4k / 5.2k h"
    double BlockHours,        // the notional annual commitment
    decimal MarketRate,       // firm-wide average, $/block hour
    double Percent,           // the block's share of that average
    string HourlyText,        // a representative battery as text
    DateTime? OfferExpiresUtc,
    DateTime? BidsCloseUtc,
    DateTime? StartsUtc,
    DateTime? EndsUtc,
    DateTime? NextReviewUtc,
    int ReviewsUnder,
    int CallsOffered,
    int Taken,
    int Bidders,
    double? MyBidPercent,
    Guid? MyAircraftId,
    string? WinnerName,
    double? WinnerPercent,
    bool IsMine,
    bool IsOfferedToMe,
    bool IsRenewal,
    string EndNote,
    // A program's unfilled commitment — what is left of its block. Null when the
    // block does not tell its own hour count.
    double? BlockHoursLeft = null);

/// <summary>
/// The charter-agreement desk, shaped for the Acquisitions workspace's third
/// tab. <see cref="Enabled"/> is the desk's on/off gate, mirrored out of
/// settings; the tab renders it as a dormant preview — placeholder rows over
/// the real panel chrome — until the charter-revenue loop enables.
/// </summary>
public sealed record AgreementsView(
    bool Enabled,
    IReadOnlyList<AgreementView> Agreements,
    AgreementTerms Terms);
