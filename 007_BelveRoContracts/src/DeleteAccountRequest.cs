/*
 * Carries the password a user supplies to close their account.
 */
namespace BelveRo.Contracts;

public sealed record DeleteAccountRequest(string Password);
