/*
 * Turns an aircraft offered by another operator, for a client still waiting, into display text.
 * The Hire command travels with the row.
 */
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using BelveRo.Core.Economy;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// One aircraft on offer from another operator, for a client still waiting, with the
/// command that hires it.
/// </summary>
public sealed record SubcharterOfferRow(
    SubcharterOffer Offer,
    IAsyncRelayCommand Hire)
{
    public string Head => Offer.OperatorName + " · " + Offer.Style
        + (Offer.Standing is { Length: > 0 } s ? " · your " + s.ToLowerInvariant() : "");

    public string Detail =>
        $"{Offer.Registration} {AircraftLabels.Name(Offer.TypeName)} · at {Offer.AtIcao}, at the client by "
        + Offer.AtOriginUtc.ToString("ddd HH:mm", CultureInfo.InvariantCulture) + "Z"
        + (Offer.ClassUp ? " · a class up" : "") + " · " + Offer.Punctuality
        + (Offer.StandingTerm is { Length: > 0 } t ? " · " + t : "");

    /// <summary>
    /// A negative net is shown with a minus sign and its absolute value, so a net of -1,500 shows
    /// as − and 1,500. A zero or positive net shows as 0.
    /// </summary>
    public string Cost => Usd.Text(Offer.Quote) + " · you "
        + (Offer.Net < 0 ? "−" + Usd.Text(-Offer.Net) : Usd.Text(0));

    /// <summary>
    /// Warnings are joined with spaces; an empty list gives an empty string.
    /// </summary>
    public string Warning => string.Join(" ", Offer.Warnings);
}
