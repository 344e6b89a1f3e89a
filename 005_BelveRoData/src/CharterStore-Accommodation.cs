using System.Text.Json;
using BelveRo.Core;

namespace BelveRo.Data;

/// <summary>One money line of a flight-time estimate.</summary>
public sealed record FlightMoneyLine(string Label, string Detail, decimal Amount,
    bool Trip = false);

/// <summary>One figure inside the comfort report.</summary>
public sealed record ComfortFigure(string Name, string Reached, string Limit,
    double? SecondsPast, bool Noticed, string? Word = null, bool Bad = false);
