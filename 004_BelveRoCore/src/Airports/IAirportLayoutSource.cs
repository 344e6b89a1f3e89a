/*
 * Declares one asynchronous, cancellable read of airport layout text by query.
 */
namespace BelveRo.Core.Airports;

/// <summary>Where airport layouts are read from.</summary>
public interface IAirportLayoutSource
{
    Task<string> ReadAsync(string query, CancellationToken ct = default);
}
