/*
 * A firm's travel agreement as a tender row: the firm, the class it is for and its block of hours,
 * the market rate its bids are a share of, when bids close, and how it went. Any aircraft of the
 * fleet may be offered for it; its bid is a percentage of the market rate.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class TendersPageViewModel
{
    /// <summary>An agreement's row.</summary>
    private TenderRow AgreementRow(AgreementView v, IReadOnlyList<FleetAircraft> fleetNow, DateTime now)
    {
        string Stamp(DateTime utc) => utc.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z";
        var open = v.Status == AgreementStatus.Tendered && v.BidsCloseUtc is { } closes && closes > now;
        var choices = fleetNow.Select(a => new TenderAircraftChoice(a.Aircraft.Id,
            $"{a.Aircraft.Registration} · {a.Aircraft.Type?.DisplayName}")).ToList();
        var percent = v.MyBidPercent ?? v.Percent;
        return new TenderRow
        {
            Id = v.Id,
            Kind = "Travel agreement",
            KindChip = new Chip("Agreement", "Info", "IconHandshake", "A firm's travel agreement: bid as a share of the market rate"),
            ClosesChip = open ? Tones.TimeLeft("closes " + Ago(v.BidsCloseUtc!.Value - now), v.BidsCloseUtc.Value - now) : null!,
            Title = v.FirmName + "  ·  " + v.ClassTag,
            Route = $"From {v.HqIcao}  ·  {v.Volume}",
            Dates = v.StartsUtc is { } starts && v.EndsUtc is { } ends ? $"{Stamp(starts)} to {Stamp(ends)}" : "",
            Wants = $"{v.ClassTag} and smaller  ·  {v.BlockHours:N0} block hours a year",
            Market = $"Market rate {Core.Economy.Usd.Text(v.MarketRate)} a block hour  ·  {v.HourlyText}",
            Status = open
                ? $"Closes {Stamp(v.BidsCloseUtc!.Value)}  ·  {v.Bidders} bid{(v.Bidders == 1 ? "" : "s")}"
                  + (v.MyBidPercent is { } mine ? string.Create(CultureInfo.InvariantCulture, $"  ·  your bid {mine:0.#}% of the market") : "")
                : v.IsMine ? "Yours: its first calls come to you." + (v.EndNote.Length > 0 ? " " + v.EndNote : "")
                : v.WinnerName is { } winner ? string.Create(CultureInfo.InvariantCulture, $"Won by {winner} at {v.WinnerPercent ?? 0:0.#}% of the market")
                : v.EndNote,
            RowStatus = open ? $"Closes {Stamp(v.BidsCloseUtc!.Value)}" : "",
            HasBid = v.MyBidPercent is not null,
            IsOpen = open,
            IsAgreement = true,
            RouteShort = v.HqIcao + " agreement",
            Price = string.Create(CultureInfo.InvariantCulture, $"{percent:0.#}%"),
            BidPrice = percent.ToString("0.#", CultureInfo.InvariantCulture),
            Choices = choices,
        };
    }
}
