/*
 * Decides whether a logged sim flight used the wrong aircraft by comparing the flown type name
 * with the expected one, then confirming the mismatch through both types' ICAO codes from the
 * database.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Clients;
#nullable enable
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
	/// <summary>
	/// A warning when the logged flight used a different aircraft type from the
	/// one the trip expects, or null where the types match, one side is unknown,
	/// or both resolve to the same ICAO type code.
	/// </summary>
	private static async Task<string?> WrongAircraftWarningAsync(
		FlightLog log, Trip? trip, Aircraft? jet, SaveDbContext db, CancellationToken ct)
	{
		var flownName = log.AircraftTypeName;
		if (flownName is null) return null;

		// A freelance log or a freelance trip expects the operator's type named on the trip; any
		// other flight expects the assigned jet's type.
		var expectedName = log.Purpose == FlightPurpose.Freelance || (trip?.IsFreelance ?? false)
			? trip?.OperatorAircraftType
			: jet?.Type?.JetCardName;
		// Identical names need no lookup.
		if (expectedName is null || expectedName == flownName) return null;

		// Both names are fetched in one read-only query.
		var icaoByName = await db.AircraftTypes.AsNoTracking()
			.Where(t => t.JetCardName == flownName || t.JetCardName == expectedName)
			.ToDictionaryAsync(t => t.JetCardName, t => t.Icao, ct);

		var flownIcao = icaoByName.GetValueOrDefault(flownName);
		// A flown type with no ICAO code can't be compared, so no warning is given.
		if (string.IsNullOrEmpty(flownIcao)) return null;

		var expectedIcao = icaoByName.GetValueOrDefault(expectedName);
		// Different names can share a code: if one maps to "abc" and the other to "ABC", they
		// compare equal here and the method returns null.
		if (string.IsNullOrEmpty(expectedIcao)
			|| string.Equals(flownIcao, expectedIcao, StringComparison.OrdinalIgnoreCase))
			return null;

		return $"Wrong aircraft: the sim had a {flownName} ({flownIcao}); this flight is in the {expectedName} ({expectedIcao}).";
	}
}
