/*
 * Holds display records for the positioning screen: flight rows, and strips built from a client's
 * move request. AskStrip.Of formats each request's texts, using invariant culture so loyalty and
 * fee figures always print with a period decimal point.
 */
using System.Globalization;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>One row of the positioning list.</summary>
public sealed record PositioningRow(Guid Id, string Title, string When, string Who, bool CanStart);

/// <summary>A client's ask to move a departure, with the texts of the answers it can get.</summary>
public sealed record AskStrip(Guid Id, string Line, string Default, string AcceptText, string FeeText, bool CanCharge, string DeclineText, string Clash = "")
{
    /// <summary>
    /// Decline takes its sign from DeclineLoyalty and prints the absolute value, so -2.5 shows as
    /// "−2.5 loyalty"; charging is offered only when FeeUsd exceeds zero.
    /// </summary>
    internal static AskStrip Of(ClientMoveView ask) => new(
        ask.Id,
        $"{ask.ClientName} asks to leave {ClientMoves.Words(ask.ToUtc - ask.FromUtc)}, {Dates.DayTime(ask.ToUtc, null)}, instead of {Dates.DayTime(ask.FromUtc, null)}",
        $"Answer by {Dates.DayTime(ask.AnswerByUtc, null)}, or it's accepted.",
        string.Create(CultureInfo.InvariantCulture, $"Accept (+{ask.AcceptLoyalty:0.#} loyalty)"),
        string.Create(CultureInfo.InvariantCulture, $"Accept with a {ask.FeePercent:0.#}% change fee ({Usd.Text(ask.FeeUsd)})"),
        ask.FeeUsd > 0m,
        string.Create(CultureInfo.InvariantCulture, $"Decline ({(ask.DeclineLoyalty < 0 ? "−" : "+")}{Math.Abs(ask.DeclineLoyalty):0.#} loyalty)"),
        ask.Clash ?? "");
}
