using BelveRo.Core.Airports;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>Every action of the undercut, on whichever side it runs.</summary>
public interface IUndercutService
{
 ///Aircraft based near a trip's boarding airport, cheapest total first — "nearby" is a
 /// great-circle radius from the airport's record, so every position check is gone.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<IReadOnlyList<UndercutCandidate>> CandidatesAsync(string? airport = null, string? operatorName = null,
  CancellationToken ct = default);

 ///The docket's fuel line for one bout: sticker and called price against the plane's cost to
 /// fly it out and back, over the lowest margin either side has played — plus what a win would
 /// pay this plane's base the cut in wages, and what it all itemises to here. Read-only.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<UndercutQuote?> QuoteAsync(Guid tripId, Guid? aircraftId = null, decimal? price = null,
  CancellationToken ct = default);

 ///A shop's rate card and where its name is written — enough to put the signup terms in front
 /// of the player and the press line on their books.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<UndercutRegularInfo?> RegularAsync(Guid clientId, CancellationToken ct = default);

 ///Live shop bouts — the shell watches for the climax.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<IReadOnlyList<UndercutPlayInfo>> PlaysAsync(CancellationToken ct = default);

 ///Offer a named plane to cover a trip — the same whole-companies rows a booker's tie-on reprices.
 [Online(OnlineRun.Server, null)]
 Task<UndercutResult> OfferAsync(Guid tripId, Guid aircraftId, decimal price, CancellationToken ct = default);

 ///Call the play again, the ties going deeper.
 [Online(OnlineRun.Server, null)]
 Task<UndercutResult> OfferAgainAsync(Guid playId, Guid aircraftId, decimal price, CancellationToken ct = default);

 ///Pull the call — the play unwinds to its true price.
 [Online(OnlineRun.Server, null)]
 Task<UndercutResult> WithdrawAsync(Guid playId, CancellationToken ct = default);

 ///A writing deal's discount, offered to a regular.
 [Online(OnlineRun.Server, null)]
 Task<UndercutResult> OfferRegularAsync(Guid clientId, double discountPercent, CancellationToken ct = default);
}
