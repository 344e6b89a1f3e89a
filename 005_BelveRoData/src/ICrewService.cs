/*
 * Declares the crew contract the screens call. It covers regions, candidate search and hiring,
 * training, tickets and lifts, promotion, moving crew, and releasing, keeping and quick-hiring
 * them. Only Regions is OnlineRun.Local and synchronous; every other member carries
 * OnlineRun.Server, the queries set ReadOnly, and RegionsAsync adds Keep. Quotes pair with
 * actions: QuoteLiftAsync with BookLiftAsync, and QuoteSendToAsync with SendToAsync.
 * QuoteTrainingAsync takes only a crew id, while BookTrainingAsync also needs a code and a school
 * id. Most actions answer with a list of message strings.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Sharing;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public interface ICrewService
{
    /// <summary>The regions the crew lives in, read locally.</summary>
    [Online(OnlineRun.Local)]
    IReadOnlyList<Region> Regions();

    /// <summary>The regions, asked of the server.</summary>
    [Online(OnlineRun.Server, ReadOnly = true, Keep = true)]
    Task<IReadOnlyList<Region>> RegionsAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes an ICAO code and answers with a single string, the same type CandidatesAsync takes as
    /// its regionId.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<string> RegionNearAsync(string icao, CancellationToken ct = default);

    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<CrewView>> CandidatesAsync(string regionId, CancellationToken ct = default);

    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<CrewView>> HiredAsync(CancellationToken ct = default);

    /// <summary>
    /// The token sits before role and relocate, so a caller setting either must name it or pass a
    /// token first; by default role is null and relocate is false.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> HireAsync(Guid id, CrewContract contract, CancellationToken ct = default, CrewRole? role = null, bool relocate = false);

    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<CrewSearchResult> SearchCandidatesAsync(CrewSearch search, CancellationToken ct = default);

    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<TravelTicket>> TicketsAsync(CancellationToken ct = default);

    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<TrainingQuote> QuoteTrainingAsync(Guid crewId, CancellationToken ct = default);

    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> BookTrainingAsync(Guid crewId, string code, string schoolId, CancellationToken ct = default);

    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> CancelTrainingAsync(Guid trainingId, CancellationToken ct = default);

    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<LiftQuote> QuoteLiftAsync(
        IReadOnlyList<Guid> crewIds, bool player, string toIcao, CancellationToken ct = default);
    /// <summary>
    /// Takes the arguments of QuoteLiftAsync plus the aircraft to carry the crew, and drops
    /// ReadOnly because it books.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> BookLiftAsync(
        IReadOnlyList<Guid> crewIds, bool player, string toIcao, Guid aircraftId, CancellationToken ct = default);
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<CrewTraining>> TrainingsAsync(CancellationToken ct = default);

    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> PromoteAsync(Guid id, CancellationToken ct = default);

    [Online(OnlineRun.Server)]
    Task<string> SendHomeAsync(Guid id, CancellationToken ct = default);

    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<CrewTravelQuote> QuoteSendToAsync(Guid id, string toIcao, CancellationToken ct = default);

    /// <summary>
    /// Same arguments and result type as QuoteSendToAsync, but without ReadOnly.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<CrewTravelQuote> SendToAsync(Guid id, string toIcao, CancellationToken ct = default);

    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> ReleaseAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Every argument is optional and the token comes last here, unlike HireAsync; the result is an
    /// Ok flag with one message rather than a message list.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<(bool Ok, string Message)> QuickHireAsync(
        Guid? aircraftId = null, bool asCaptain = false, Guid? tripId = null, CancellationToken ct = default);
    [Online(OnlineRun.Server)]
    Task<(bool Ok, string Message)> QuickHireReliefAsync(CancellationToken ct = default);
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<string> QuickHireOfferAsync(CancellationToken ct = default);

    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> KeepAsync(Guid crewId, CancellationToken ct = default);
}
