/*
 * Turns a job referred by another operator, and the aircraft that could fly it, into display text
 * for the world screen. The offer row holds the aircraft rows, and whether each aircraft fits
 * decides both the earnings line and the no-aircraft flag. Each aircraft row carries its own
 * Accept command, while the offer carries a single Decline.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// One job another operator refers along, for the world screen: who sends it,
/// what they stand to earn, and the aircraft that could take it.
/// </summary>
public sealed record PassOnOfferRow(
    PassOnOfferInfo Offer,
    DateTime Now,
    IReadOnlyList<PassOnAircraftRow> Aircraft,
    IAsyncRelayCommand Decline)
{
    /// <summary>
    /// The standing is added, lowercased, only when it is non-empty.
    /// </summary>
    public string Head => $"{Offer.OperatorName} offers you {Offer.FromIcao} → {Offer.ToIcao}"
        + (Offer.Standing is { Length: > 0 } s ? " · your " + s.ToLowerInvariant() : "");

    public string Detail =>
        $"{Offer.Summary} · leaves {Offer.DepartsUtc.ToString("ddd HH:mm", CultureInfo.InvariantCulture)}Z · {Offer.Reason}";

    public string Price => Usd.Text(Offer.Price);

    public string Due => "Answer by " + Offer.ExpiresUtc.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z";

    /// <summary>
    /// What we make on it, sending the fitting aircraft with the cheapest empty flight there.
    /// </summary>
    public string Earn
    {
        get
        {
            // Only fitting aircraft count, and the cheapest flight there wins: fitting costs of
            // 1,200 and 800 give 800. With none fitting, DefaultIfEmpty makes the cost 0, so the
            // net is worked out from the full price.
            var ferry = Aircraft.Where(a => a.Fits).Select(a => a.Aircraft.FerryCost)
                .DefaultIfEmpty(0m).Min();
            var net = PassOnRules.Net(Offer.Price, ferry);
            return "You earn " + Usd.Text(net) + ", the price less the empty flight there";
        }
    }

    public string Miss => "Missing it costs " + Offer.MissCost;

    public string Hold => Offer.Hold;

    public bool HasNoAircraft => !Aircraft.Any(a => a.Fits);
}

/// <summary>One aircraft we could send, and what sending it costs.</summary>
public sealed record PassOnAircraftRow(
    PassOnAircraft Aircraft,
    IAsyncRelayCommand Accept)
{
    /// <summary>
    /// An aircraft fits only when it has no blockers; this drives both the earnings line and
    /// HasNoAircraft.
    /// </summary>
    public bool Fits => Aircraft.Blockers.Count == 0;

    public string Head => Aircraft.Registration + " " + AircraftLabels.Name(Aircraft.TypeName);

    /// <summary>
    /// Under 1 nm the aircraft counts as already there, so only the airport is shown. Otherwise the
    /// distance, the hours to one decimal and the cost follow. An aircraft that doesn't fit shows
    /// only its first blocker.
    /// </summary>
    public string Detail => (Aircraft.FerryNm < 1
        ? "At " + Aircraft.AtIcao
        : string.Create(CultureInfo.InvariantCulture,
            $"At {Aircraft.AtIcao}: {Aircraft.FerryNm:N0} nm, {Aircraft.FerryHours:0.#} h, {Usd.Text(Aircraft.FerryCost)} there"))
        + (Fits ? "" : " · " + Aircraft.Blockers[0]);
}
