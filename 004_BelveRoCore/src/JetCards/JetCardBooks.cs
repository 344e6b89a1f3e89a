/*
 * Builds the ledger lines for a jet card's life and returns them without writing anything. Sale
 * puts the price on the jet card balance. Call moves card value from that balance into charter
 * revenue and books cash hours and any peak surcharge as revenue alone. Refund takes value off the
 * balance and RemedyBack puts value back, both at the card's rate. Held nets the balance lines.
 * The two prefixes and Words shape the descriptions, so IsSaleOrRefund can later pick out a card's
 * own sale and refund lines from the balance.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;

namespace BelveRo.Core.JetCards;

/// <summary>One money line a jet card writes to the ledger. Negative moves the balance
/// down.</summary>
public sealed record JetCardLine(LedgerCategory Category, decimal Amount, string Description);

/// <summary>
/// The money of a jet card, pure given the inputs. A card is sold for its price, and the
/// money is held on the jet card balance until it is flown (<see cref="Call"/>) or
/// refunded (<see cref="Refund"/>).
/// </summary>
public static class JetCardBooks
{
    // The two lines on the balance a card writes about itself, recognised by
    // IsSaleOrRefund.
    public const string SoldPrefix = "Jet card sold";
    /// <summary>
    /// Matching is by ordinal prefix, so changing either text stops IsSaleOrRefund recognising
    /// lines already written with the old text.
    /// </summary>
    public const string RefundedPrefix = "Jet card refunded";

    /// <summary>
    /// The sale, one line: the price in on the jet card balance.
    /// </summary>
    public static IReadOnlyList<JetCardLine> Sale(string holder, double hours, AircraftClass cardClass, decimal price) =>
        new[]
        {
            new JetCardLine(LedgerCategory.JetCardBalance, price,
                $"{SoldPrefix}: {holder}, {hours:0.#} h of {ClassProfiles.DisplayName(cardClass)}"),
        };

    /// <summary>
    /// The lines a call writes. From the card, the card value out of the jet card balance
    /// and the same value into charter revenue. Hours past the card's balance, and a peak
    /// day's surcharge, go into charter revenue as cash.
    /// </summary>
    public static IReadOnlyList<JetCardLine> Call(JetCardDebit d, string holder, string route)
    {
        // A debit with nothing positive in any of its three parts yields an empty list. An
        // all-cash call yields no balance lines.
        var lines = new List<JetCardLine>();
        if (d.CardValue > 0)
        {
            // This pair nets to zero across the two categories. For example, a CardValue of 8,000
            // writes -8,000 on the balance and +8,000 to revenue, so only the balance held falls.
            lines.Add(new JetCardLine(LedgerCategory.JetCardBalance, -d.CardValue,
                $"From the jet card: {holder}, {d.CardHours:0.##} h"));
            lines.Add(new JetCardLine(LedgerCategory.CharterRevenue, d.CardValue,
                $"Jet card call: {route}, {d.CardHours:0.##} h at the card's rate"));
        }
        // Cash and the surcharge never touch the jet card balance, so they leave Held unchanged.
        if (d.Cash > 0)
        {
            lines.Add(new JetCardLine(LedgerCategory.CharterRevenue, d.Cash,
                $"Jet card call: {route}, {d.CashHours:0.##} h past the card's balance, in cash"));
        }
        if (d.PeakSurcharge > 0)
        {
            lines.Add(new JetCardLine(LedgerCategory.CharterRevenue, d.PeakSurcharge,
                "Jet card call: " + route + ", the peak day's surcharge, in cash"));
        }
        return lines;
    }

    /// <summary>The refund when a card ends with hours left — the hours left at the card's
    /// rate, taken off the jet card balance. Nothing when the refund is nought.</summary>
    public static IReadOnlyList<JetCardLine> Refund(
        string holder, double hoursLeft, decimal rate, JetCardEnd why)
    {
        // A zero or negative refund returns no line, so a card ending with no value left writes
        // nothing to the balance.
        var back = JetCards.Refund(hoursLeft, rate);
        if (back <= 0) { return Array.Empty<JetCardLine>(); }
        return new[]
        {
            new JetCardLine(LedgerCategory.JetCardBalance, -back,
                $"{RefundedPrefix}: {holder}, {hoursLeft:0.##} h left ({Words(why)})"),
        };
    }

    /// <summary>
    /// A remedy given as flying: the money turned into hours at the card's own rate and
    /// put back on the card balance. Nothing when the value is nought.
    /// </summary>
    public static IReadOnlyList<JetCardLine> RemedyBack(string holder, decimal money, decimal rate)
    {
        var hours = JetCards.RemedyHours(money, rate);
        // The value put back is recomputed from the hours, so the balance gains exactly what those
        // hours are worth at the rate, rounded to cents with halves away from zero. This need not
        // equal the money passed in. For example, at a rate of 4,000 and 1.25 hours, the line is
        // 5,000.00.
        var back = Math.Round(rate * (decimal)hours, 2, MidpointRounding.AwayFromZero);
        // A zero rate or zero hours gives no line rather than a zero-amount entry.
        if (back <= 0) { return Array.Empty<JetCardLine>(); }
        return new[]
        {
            new JetCardLine(LedgerCategory.JetCardBalance, back,
                $"Back on the jet card: {holder}, {hours:0.##} h"),
        };
    }

    /// <summary>The card value a set of jet card balance lines is holding, negatives
    /// (calls flown, refunds) netted off. Zero when nothing is held — never
    /// negative.</summary>
    public static decimal Held(IEnumerable<(LedgerCategory Category, decimal Amount)> lines) =>
        Math.Max(0m, lines.Where(l => l.Category == LedgerCategory.JetCardBalance).Sum(l => l.Amount));

    /// <summary>Whether a balance line is one a card wrote about itself — its sale or its
    /// refund.</summary>
    public static bool IsSaleOrRefund(string description) =>
        description.StartsWith(SoldPrefix, StringComparison.Ordinal)
        || description.StartsWith(RefundedPrefix, StringComparison.Ordinal);

    /// <summary>The phrase for why a card ended, used by the refund line.</summary>
    public static string Words(JetCardEnd why) => why switch
    {
        JetCardEnd.Expired => "it expired",
        JetCardEnd.Misses => "three calls missed",
        JetCardEnd.Dormant => "the holder stopped flying with the company",
        JetCardEnd.Retired => "the holder retired",
        JetCardEnd.Closed => "the company closed",
        JetCardEnd.Fold => "the firm folded",
        JetCardEnd.AgreementEnded => "the agreement ended",
        JetCardEnd.Renewed => "renewed",
        JetCardEnd.Used => "its block was flown",
        _ => "ended",
    };
}
