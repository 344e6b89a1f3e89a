using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>Travelling to an airport. The three reads the dispatch desk joins - where the pilot is, what
/// getting there costs, the position record beside - and the travel action itself, which joins its settlement and is never mirrored.
/// REST is offline-first: nothing here is decided without the host.</summary>
public interface ITravelService
{
    /// <summary>What travelling to an airport would cost from where the pilot stands: the miles, the hours, the flights, and the free
    /// floor above it (server-owned, ReadOnly). Nothing is changed.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<TravelQuote> QuoteAsync(string toIcao, CancellationToken ct = default);

    /// <summary>Where the pilot is parked and confirmed against what they were last settled with - the position record's own reconciliation, one SQL pass on the host - and the
    /// flights the next move costs; ReadOnly. Nothing is
    /// ever repaired toward the simulator.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<PilotWhereabouts> WhereaboutsAsync(CancellationToken ct = default);

    /// <summary>Get in the pilot's aircraft and go to <paramref name="toIcao"/>: the commercial carrier's hours step then claims that trip's owed hours. Returns
    /// the flight log's uid (a pilot repositioning between jobs is not a job and carries no hours), or a refusal in the pilot's own words - the server pays nothing for a trip that cannot be owned, downloads never hold money
    /// (<c>CommercialRepositioner.TravelAsync</c>).</summary>
    [Online(OnlineRun.Server)]
    Task<string> TravelAsync(string toIcao, CancellationToken ct = default);
}
