/*
 * Sends a picked map id to a page by its head, tested in a fixed order with case-sensitive ordinal
 * matching. For aircraft, operator and client picks the text after the head becomes the page's
 * argument; crew and trip picks ignore anything after it.
 */
using BelveRo.App.Pages;

namespace BelveRo.App.Controls;

/// <summary>
/// <b>Where the map's own points send the viewer</b>: each picked id starts with a
/// head that names the page it leads to; an aircraft, an operator or a client opens
/// its page on that one, a crew or a trip opens its list.
/// </summary>
internal static class MapPicks
{
    /// <summary>An aircraft pin's head (<c>aircraft:registration</c>): the fleet page on that aircraft.</summary>
    public const string Aircraft = "aircraft:";

    /// <summary>The owned crew's icon: the crew's list.</summary>
    public const string Crew = "crew:";

    /// <summary>A crew trip's icon: the trips list.</summary>
    public const string Trip = "trip:";

    /// <summary>An operator pin's head (<c>operator:key</c>): that operator's page.</summary>
    public const string Operator = "operator:";

    /// <summary>A card holder's pin's head (<c>client:key</c>): that holder on the clients page.</summary>
    public const string Client = "client:";

    /// <summary>Opens the page a picked id leads to; <c>true</c> when the head named one.</summary>
    public static bool Open(Navigator navigator, string id)
    {
        // "aircraft:X" opens the fleet page given "X", sliced off after the head; "Aircraft:X"
        // matches no head, so nothing opens and false is returned.
        if (id.StartsWith(Aircraft, StringComparison.Ordinal))
            navigator.To<FleetPageViewModel>(id[Aircraft.Length..]);
        else if (id.StartsWith(Crew, StringComparison.Ordinal))
            navigator.To<CrewPageViewModel>();
        else if (id.StartsWith(Trip, StringComparison.Ordinal))
            navigator.To<FleetTripsPageViewModel>();
        else if (id.StartsWith(Operator, StringComparison.Ordinal))
            navigator.To(typeof(OperatorPageViewModel), id[Operator.Length..]);
        else if (id.StartsWith(Client, StringComparison.Ordinal))
            navigator.To<ClientsPageViewModel>(id[Client.Length..]);
        else
            return false;
        // Reached only when a head matched and a page was requested.
        return true;
    }
}
