using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

/// <summary>The ways of moving the travellers between two places, plus anything that could not be resolved.</summary>
public sealed record LiftQuote(
    string FromIcao, string ToIcao, double Nm,
    IReadOnlyList<string> Travellers, IReadOnlyList<LiftOption> Options, IReadOnlyList<string> Problems)
{
    /// <summary>True when at least one option was found and nothing was unresolved.</summary>
    public bool Ok => Problems.Count == 0 && Options.Count > 0;
}
