namespace BelveRo.App.Pages;

/// <summary>
/// A label/rate rental row.
/// </summary>
/// <param name="Id">The quote id to rent at.</param>
/// <param name="Label">The display text.</param>
/// <param name="Registration">The aircraft's registration.</param>
/// <param name="GameRate">The game's rate, for comparison.</param>
/// <param name="Lowest">The rate we ask.</param>
/// <param name="Highest">The cap we accept.</param>
/// <param name="Rate">The agreed rate the player typed, if any.</param>
public sealed record RentChoice(
    Guid Id, string Label, string Registration, decimal GameRate, decimal Lowest, decimal Highest,
    decimal? Rate);
