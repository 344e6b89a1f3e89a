/*
 * Holds the small types the client model is made of: a client's states and the context they are
 * refreshed in, the options that drive states, habits and drift, the rows of a client's intel card,
 * the ties to institutions and the second homes.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Events;

namespace BelveRo.Core.Clients;

/// <summary>One state a client is in (travelling for a season, a new job, wary of storms…).</summary>
public sealed class ClientState
{
}

/// <summary>What the states of a client are refreshed against.</summary>
public sealed record StateContext(
    DateTime Now,
    IReadOnlyList<RealEvent> Events,
    Func<string, (double Lat, double Lon)?> Position,
    double? BudgetUsedPercent = null,
    IReadOnlyList<RealEvent>? Schedule = null,
    IReadOnlyList<Team>? Teams = null);

/// <summary>The knobs of one state.</summary>
public sealed class StateOptions
{
}

/// <summary>The knobs of the client states model.</summary>
public sealed class ClientStatesOptions
{
}

/// <summary>How clients' booking habits spread: lead time and punctuality.</summary>
public sealed class ClientHabitsOptions
{
}

/// <summary>How clients drift through life: fortune, retirement, the children's schools.</summary>
public sealed class ClientDriftOptions
{
}

/// <summary>One line of a client's intel card.</summary>
public sealed record IntelRow(string Label, string Text);

/// <summary>A client's tie to an institution, with the role they hold there.</summary>
public sealed record InstitutionTie(string Id, string Role);

/// <summary>A client's second home, and the months they spend there.</summary>
public sealed record SeasonalHome(string Icao, IReadOnlyList<int> Months);

/// <summary>The keys of the states the code sets by name.</summary>
public static class ClientStateKey
{
}
