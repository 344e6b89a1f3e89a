using System.Collections.Generic;
using System.Linq;

using BelveRo.Core.Tracking;

namespace BelveRo.Core.Facilities;

/// <summary>
/// What the pull model sees of one airport: ICAO, position, the FBOs there (each scored against every
/// archetype), and the base demand (<see cref="BaseVisits"/>). The host builds these from its airport
/// model, its FBOs and its traffic.
/// </summary>
/// <param name="Icao">The airport ICAO.</param>
/// <param name="Latitude">The airport latitude, in degrees.</param>
/// <param name="Longitude">The airport longitude, in degrees.</param>
/// <param name="Fbos">The FBOs there (possibly empty), each scored against every archetype.</param>
/// <param name="BaseVisits">The visits the airport carries before the pull, as a whole.</param>
/// <param name="RunwayFt">The landing runway, in ft. 0 = of unknown size. Optional.</param>
/// <param name="OpenHours">The local hours it is open (24 entries), or <see langword="null"/> if it is always open. Optional.</param>
/// <param name="HasCustoms">Whether it has customs (an international airport). Optional.</param>
public sealed record PullAirport(string Icao, double Latitude, double Longitude, IReadOnlyList<FboScores> Fbos, double BaseVisits, double RunwayFt = 0, bool[]? OpenHours = null, bool HasCustoms = false);
