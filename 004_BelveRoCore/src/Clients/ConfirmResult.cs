namespace BelveRo.Core.Clients;

/// <summary>
/// The result of confirming a trip: whether it went through, the message to
/// show, and the confirmation as it now stands.
/// </summary>
public sealed record ConfirmResult(bool Ok, string Message, ConfirmationView View);
