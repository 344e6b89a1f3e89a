namespace BelveRo.Data;

/// <summary>A Complaisance-grade rival's wish that the company take a job the player's own roster could cover, belittling the fleet in the meantime. The desktop reads them the same way
/// the server settles the week over. "Every offer says what it costs and what it asks - accepting may ask for TYPE-RATINGS, and says whose, or may ask for a stretch" - so this
/// is where the pilot sees which aircraft and which pilot is meant before deciding.</summary>
public interface IPassOnService
{
    /// <summary>This company's open pass-on offers, each with the candidate aircraft and the mode according to the offer's national-standards risk.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<PassOnOfferInfo>> OffersAsync(CancellationToken ct = default);

    /// <summary>Accept one with a named aircraft ("flown the lively way"): the crew covering it starts the rating courses its type-rating step asks, the aircraft is obliged,
    /// and the job comes in at its own pay <i>now</i> rather than the week's turn. Names anything missing instead - and that nothing does not exist here: the thing is withdrawn
    /// and comes back when something clears.</summary>
    [Online(OnlineRun.Server)]
    Task<PassOnResult> AcceptAsync(Guid offerId, Guid aircraftId, CancellationToken ct = default);

    /// <summary>Refuse one. Nothing stops the rival: not accepting only means the job comes back to the table this week.</summary>
    [Online(OnlineRun.Server)]
    Task<PassOnResult> RejectAsync(Guid offerId, CancellationToken ct = default);
}
