namespace BelveRo.Sim.Ramp;

/// <summary>
/// What came of a placing: the identifier of the created object, and the reason beside it when there
/// was a problem.
/// </summary>
/// <param name="ObjectId">
/// The identifier returned for the object, which is null when the request was not sent.
/// </param>
/// <param name="Problem">The problem reported, or the reason the request was not sent.</param>
public sealed record RampCreated(uint? ObjectId, string? Problem);
