namespace BelveRo.Data;

/// <summary>Outcome of a player acquisition action (resolve / counter / bid).</summary>
public sealed record AcquisitionResult(bool Done, string Message);
