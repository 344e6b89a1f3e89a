/*
 * Pure formulas for crew transfer tickets, transfer times and self-ferry times, each rounded for
 * display. Ticket price is a base plus a per-nm rate; times are a base plus distance divided by a
 * speed, and a speed of zero or less leaves only the base.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Charters;

/// <summary>Transfer pricing is the curated base plus a linear nm rate — one shared rule for both legs.</summary>
public static class Travel
{
    /// <summary>
    /// Rounds to whole dollars, halves away from zero: base 50 and 0.25 per nm over 302 nm gives
    /// 125.5, so 126.
    /// </summary>
    public static decimal TicketUsd(double distanceNm, FreelanceOptions options) =>
        System.Math.Round(options.TravelBaseUsd + options.TravelPerNmUsd * (decimal)distanceNm,
            0, System.MidpointRounding.AwayFromZero);

    /// <summary>
    /// Elapsed hours for a transfer: boarding/taxi base plus cruise at the configured nominal
    /// transfer ktas. <paramref name="sameRegion"/>
    /// takes the shorter in-region base when configured; 0 keeps the flat base.
    /// </summary>
    public static double Hours(double distanceNm, FreelanceOptions options, bool sameRegion = false) =>
        System.Math.Round((sameRegion && options.TravelInRegionBaseHours > 0
                              ? options.TravelInRegionBaseHours : options.TravelBaseHours)
                          + (options.TravelKtas > 0 ? distanceNm / options.TravelKtas : 0),
            1);

    /// <summary>
    /// Hours per leg when an operator aircraft ferries itself home with no replacement charter:
    /// a fixed ground time plus the distance at the configured reposition speed.
    /// </summary>
    public static double RepositionHours(double distanceNm, FreelanceOptions options) =>
        System.Math.Round(options.OperatorRepositionGroundHours
                          + (options.OperatorRepositionKtas > 0 ? distanceNm / options.OperatorRepositionKtas : 0),
            1);
}
