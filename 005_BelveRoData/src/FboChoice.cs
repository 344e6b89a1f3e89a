namespace BelveRo.Data;

/// <summary>
/// One FBO the pilot can book service from, and an option in the FBO dropdown's list.
/// IsOwn marks the operator's own affiliate; Full and Contract are optional display details,
/// and BreaksContract flags a choice that falls outside the contract.
/// </summary>
public sealed record FboChoice(
    string Id, string Name, bool IsOwn, bool OffersCustoms,
    string? Full = null, string? Contract = null, bool BreaksContract = false);
