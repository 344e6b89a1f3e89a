/*
 * Holds who a client is beyond the columns of the client row: styles, states, second homes, ties,
 * teams, interests and motives, the party size they travel with and how far ahead they book. It is
 * stored as JSON in Client.Profile.
 */
using BelveRo.Core.Clients;

namespace BelveRo.Core.Domain;

/// <summary>The client's profile, kept as JSON on the client row.</summary>
public sealed class ClientProfile
{
}
