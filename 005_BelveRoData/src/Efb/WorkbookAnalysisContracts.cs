/*
 * Three positional records carry display text; amounts and changes are strings, so formatting
 * happens before they are built.
 */
namespace BelveRo.Data.Efb;

/// <summary>
/// Total defaults to false, so only summary rows need to set it.
/// </summary>
public sealed record EfbMoneyLine(
    string Label,
    string Detail,
    string Amount,
    string Tone,
    bool Total = false);

public sealed record EfbCheckLine(
    string Name,
    string Detail,
    string Effect,
    string Tone);

public sealed record EfbStandingLine(
    string Who,
    string Note,
    string Change,
    string ChangeTone,
    string Now);
