/*
 * Holds one leg's cabin input as written, with Scoring giving the form used for inflight scoring.
 */
namespace BelveRo.Core.Inflight;

using BelveRo.Core.Cabin;
using System.Text.Json.Serialization;

/// <summary>
/// One leg as the caller wrote it: passengers, catering and kitchen pluses.
/// </summary>
public sealed record CabinLeg(bool Passengers, int Pax, CateringLevel? Catering, bool Galley, bool Attendant)
{
    public static readonly CabinLeg Empty = new(false, 0, null, false, false);

    /// <summary>
    /// Left out of JSON because it is rebuilt from the fields.
    /// </summary>
    [JsonIgnore]
    public InflightLeg Scoring => new(Pax, Catering, Galley, Attendant);
}
