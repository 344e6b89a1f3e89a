/*
 * Immutable records hold the board's data: JetCardRow is one card, JetCardsView pairs the rows
 * with the balance held and optional terms (null when not passed), and JetCardTerms takes the
 * programme settings from JetCardOptions.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.JetCards;

namespace BelveRo.Data;

/// <summary>One programme card, with what the switchboard needs.</summary>
public sealed record JetCardRow(
    Guid Id, JetCardStatus Status, Guid? ClientId, string HolderName,
    AircraftClass CardClass, int Seats, double Hours, double HoursLeft,
    decimal RatePerHour, decimal Price, string HomeIcao,
    DateTime? OfferExpiresUtc, DateTime? SoldUtc, DateTime? ExpiresUtc,
    int CallsFlown, int CallsMissed, JetCardEnd End, DateTime? EndedUtc,
    decimal Refunded);

/// <summary>What the switchboard shows: the cards and the money held against them.</summary>
public sealed record JetCardsView(
    IReadOnlyList<JetCardRow> Cards, decimal BalancesHeld, JetCardTerms? Terms = null);

/// <summary>The terms the programme runs at.</summary>
public sealed record JetCardTerms(
    double CallNoticeHours, double PeakNoticeHours, double ServiceAreaNm,
    double CommitHours, int MissesToEnd)
{
    /// <summary>
    /// Copies by position, so argument order must match the constructor's; the first four are
    /// doubles, so a swapped pair would still compile.
    /// </summary>
    public static JetCardTerms Of(JetCardOptions o) => new(
        o.CallNoticeHours, o.PeakNoticeHours, o.ServiceAreaNm, o.CommitHours, o.MissesToEnd);
}
