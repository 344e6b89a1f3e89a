namespace BelveRo.Core.Operators;

/// <summary>
/// The partner's standing for presentation: reputation, loyalty, the comfort
/// shown, and the words that class it. Derived on render, never stored.
/// </summary>
public sealed record SubcharterStanding(
    double Reputation, double Loyalty, double ComfortShown, string Words);
