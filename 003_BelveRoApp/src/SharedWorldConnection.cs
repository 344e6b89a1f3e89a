using System.Net.Http;

namespace BelveRo.App;

/// <summary>
/// The world connection of a live sign-in, carried as one value.
/// </summary>
/// <param name="Server">The server.</param>
/// <param name="Handler">The handler the requests go through, or null.</param>
/// <param name="Hubs">Whether the server's SignalR hubs are used as well.</param>
public sealed record SharedWorldConnection(Uri Server, HttpMessageHandler? Handler, bool Hubs = false);
