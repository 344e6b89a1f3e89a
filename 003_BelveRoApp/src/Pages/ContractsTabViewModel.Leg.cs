/*
 * One flight of a contract as a row: when and where it goes, its price, its state as a chip, and
 * whether it can still be cancelled (a scheduled or booked flight of the player's active contract)
 * or started (one whose trip is booked).
 */
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class ContractsTabViewModel
{
    /// <summary>A contract flight's row.</summary>
    private static ContractLegRow Leg(Contract c, ContractOccurrence o, ContractTerms terms)
    {
        var (word, tone) = o.Status switch
        {
            OccurrenceStatus.Scheduled => ("Scheduled", "Info"),
            OccurrenceStatus.Booked => ("Booked", "Info"),
            OccurrenceStatus.Flown => ("Flown", "Good"),
            OccurrenceStatus.FlownLate => ("Flown late", "Warn"),
            OccurrenceStatus.Missed => ("Missed", "Bad"),
            OccurrenceStatus.Cancelled => ("Cancelled", "Muted"),
            OccurrenceStatus.Waived => ("Waived for weather", "Muted"),
            _ => (o.Status.ToString(), "Muted"),
        };
        var scheduled = o.Status is OccurrenceStatus.Scheduled or OccurrenceStatus.Booked && c.Status == ContractStatus.Active;
        return new ContractLegRow(o.Id,
            o.DepartsUtc.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z",
            $"{o.FromIcao} → {o.ToIcao}" + (o.EventName is { Length: > 0 } ev ? $" · {ev}" : ""),
            Core.Economy.Usd.Text(o.Price),
            new Chip(word, tone),
            o.Penalty > 0 ? "Penalty " + Core.Economy.Usd.Text(o.Penalty) : "",
            scheduled, scheduled && o.TripId is not null, o.TripId);
    }
}
