/*
 * Searches the available crew roster for a charter or roster query and returns one page of ranked
 * candidates. A single EF query filters by status, availability window, optional region and a
 * required rating, and the rows are then materialised. Model fit, geocoded distance, pay and the
 * relocation flag are worked out in memory. Every database call goes through one short-lived
 * context, and the departure point is settled before distances are measured, because each distance
 * is taken from it.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// EF-backed <see cref="ICrewService"/> — the find-and-assign helper behind
/// the queue's double-click. One query gathers the roster's crew; the fit /
/// relocation / hours rules run over it in memory. A failed geocode leaves
/// no distance, not a guess.
/// </summary>
public sealed partial class CrewService : ICrewService
{
	/// <summary>
	/// Builds the result in order: departure point, server-side filter, fit, distance, sort, then
	/// page. Pay is computed only for the rows that land on the page, plus the whole filtered set
	/// when sorting by pay.
	/// </summary>
	public async Task<CrewSearchResult> SearchAsync(
		CrewSearch search, CancellationToken ct)
	{
		// Wall clock for recency: availability reads against real time; the
		// clock is injectable so the rules tests can pin it.
		DateTime now = Now;
		// The context is disposed when the method returns, so every query below, including both
		// fleet lookups, must finish inside this call.
		await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);

		// Relocation runs from the charter's position: the aircraft at its
		// point, else the pilot's own base.
		Company? pilot = await db.Companies.AsNoTracking().FirstOrDefaultAsync(ct);
		// The departure is the trimmed, upper-cased NearIcao, so " egll " becomes "EGLL"; a blank
		// or whitespace value falls through to the active aircraft's location, then the pilot
		// location, then the home base, and can end up null.
		string? from = search.NearIcao?.Trim().ToUpperInvariant() is { Length: > 0 } n
			? n
			: (await FleetQueries.ActiveAircraftAsync(db, ct))?.LocationIcao
				?? (pilot?.PilotLocationIcao ?? pilot?.HomeBaseIcao);
		// The query is still server-side here; the region and rating filters below narrow the same
		// SQL.
		IQueryable<CrewMember> query = db.Crew.AsNoTracking()
			.Where(c => c.Status == CrewStatus.Hired
					 && c.AvailableUntilUtc > now);
		// The region filter applies only to roster searches; charter searches are narrowed by
		// distance instead.
		if (search.Where == CrewSearchWhere.Roster && search.RegionId is { Length: > 0 } region)
			query = query.Where(c => c.RegionId == region);

		// A requested type the catalogue doesn't recognise returns an empty page 0 before any crew
		// are loaded.
		AircraftInfo? info = search.TypeName is { Length: > 0 }
			? _pilots.InfoFor(search.TypeName)
			: null;
		// A requested model the catalogue doesn't know ranks nobody — no pilots.
		if (search.TypeName is { Length: > 0 } && info is null) return new CrewSearchResult(
			[], TotalCount: 0, Page: 0, PageSize, from, NearNm);
		if (info is not null)
		{
			// A null MustHold adds no rating filter; otherwise the test is a substring match
			// against the comma-separated Ratings text.
			string? text = CrewSearchRules.MustHold(info, search.Trainable);
			if (text is not null) query = query.Where(c => c.Ratings.Contains(text));
		}
		// The crew list is loaded once here; everything from this point runs in memory.
		List<CrewMember> crew = await query.ToListAsync(ct);
		// Fit first: only mountable rows are geocoded — fit can't change with
		// position, and there's no point pricing an aircraft we'd filter out.
		List<(CrewMember Crew, (ModelFit Fit, string? Text) Fit)> fit = crew
			.Select(c => (c, Fit: BestFit(c, info)))
			.Where(h => search.Where == CrewSearchWhere.Roster || h.Fit.Fit != ModelFit.Unfit)
			.ToList();
		// The departure code is looked up in the same batch as the crew locations, so a single
		// place lookup serves both the distance column and the relocation checks.
		IReadOnlyDictionary<string, (double Lat, double Lon)> at = await PlacesAsync(
			fit.Select(h => h.Crew.LocationIcao).Append(from ?? ""), ct);
		List<(CrewMember Crew, (ModelFit Fit, string? Text) Fit, double? Nm)> rows = fit
			.Select(h => (h.Crew, h.Fit, Nm: Km(at, from, h.Crew.LocationIcao)))
			.ToList();
		// Rows with no distance fail the comparison, because a null compared with a number is
		// never less than or equal to it, so charter results keep only pilots with a resolved
		// position.
		if (search.Where == CrewSearchWhere.Charter)
		{
			// A missing, zero or negative WithinNm falls back to NearNm.
			double within = search.WithinNm is > 0 ? search.WithinNm.Value : NearNm;
			rows = rows.Where(r => r.Nm <= within).ToList();
		}

		// The catalogue's model-name lookup for the page's rows; the type list
		// is one query either way.
		IReadOnlyList<AircraftType> types = await TypesAsync(db, ct);
		// A null Role becomes the enum's default value.
		CrewRole role = search.Role.GetValueOrDefault();

		// Pay per row, computed only when the search sorts by pay.
		IReadOnlyDictionary<Guid, decimal>? pays = search.Sort == CrewSearchSort.PayAsc
			? rows.ToDictionary(r => r.Crew.Id,
				r => RosterPay.HourlyPayFor(r.Crew, r.Fit.Text,
					class_ => r.Fit.Fit == ModelFit.Rated && r.Crew.Ratings
						.Split(',', StringSplitOptions.TrimEntries
							| StringSplitOptions.RemoveEmptyEntries)
						.Select(_pilots.InfoFor)
						.Count(c => c?.Class == class_) > 1,
					class_ => r.Fit.Fit == ModelFit.Rated
						&& info?.Class == class_
						&& info.SubType is not null
						&& RosterPay.OfficeExpertiseHeld(r.Crew.Ratings, info.SubType),
					r.Fit.Fit == ModelFit.Rated && info?.Class == role,
					DepartPremiumPercent()))
			: null;

		// A missing distance or pay sorts last through MaxValue. Outside PayAsc, pays is null, so
		// the pay tiebreaker is the same for every row.
		IOrderedEnumerable<(CrewMember Crew, (ModelFit Fit, string? Text) Fit, double? Nm)> ranked =
			search.Sort switch
			{
				CrewSearchSort.PayAsc => rows
					.OrderBy(r => pays?.GetValueOrDefault(r.Crew.Id, decimal.MaxValue) ?? decimal.MaxValue)
					.ThenBy(r => r.Nm ?? double.MaxValue),
				CrewSearchSort.MostHours => rows.OrderByDescending(r => r.Crew.TotalHours)
					.ThenBy(r => r.Nm ?? double.MaxValue),
				CrewSearchSort.HandlingBest => rows.OrderByDescending(r => Handling(r.Crew))
					.ThenBy(r => pays?.GetValueOrDefault(r.Crew.Id, decimal.MaxValue) ?? decimal.MaxValue),
				_ => rows.OrderBy(r => r.Nm ?? double.MaxValue)
					.ThenBy(r => pays?.GetValueOrDefault(r.Crew.Id, decimal.MaxValue) ?? decimal.MaxValue),
			};
		// A negative page is clamped to 0; a page past the end yields an empty slice.
		int page = Math.Max(0, search.Page);
		// The country the departure is in. Null when the from coordinate never
		// resolved — no departure country to compare.
		string? fromRegion = from is null ? null : RegionOf(from);
		// Relocate to move up: the feature's destination, best-effort — null
		// unless the feature is on and the aircraft's position or the home
		// base is known. Asked once here, not per row.
		string? moveTo = _crewOptions.Relocation.Enabled
			? (await FleetQueries.ActiveAircraftAsync(db, ct))?.LocationIcao ?? pilot?.HomeBaseIcao
			: null;
		// RegionNearAsync is consulted only when RegionOf can't place the destination.
		string? moveRegion = moveTo is null
			? null
			: RegionOf(moveTo) ?? await RegionNearAsync(moveTo, ct);
		if (moveTo is not null && !at.ContainsKey(moveTo))
			at = await PlacesAsync(
				fit.Select(h => h.Crew.LocationIcao).Append(from ?? "").Append(moveTo), ct);
		// Ordering by Id last keeps the order stable across pages; with a PageSize of 20, page 2
		// takes ranked rows 40–59.
		List<CandidateMatch> slice = ranked
			.ThenBy(r => r.Crew.Id)
			.Skip(page * PageSize)
			.Take(PageSize)
			.Select(r => new CandidateMatch(
				r.Crew.Id,
				r.Crew.Name,
				r.Crew.LocationIcao,
				r.Crew.TotalHours,
				r.Crew.Ratings,
				// Every class the catalogue names; a code the catalogue doesn't
				// know is left off.
				r.Crew.Ratings
					.Split(',', StringSplitOptions.TrimEntries
						| StringSplitOptions.RemoveEmptyEntries)
					.Select(c => _pilots.InfoFor(c)?.Class)
					.OfType<CrewRole>()
					.Distinct()
					.ToArray(),
				Ratings.Models(r.Crew.Ratings, _pilots.InfoFor, types),
				r.Nm,
				r.Crew.Handling,
				RosterPay.HourlyPayFor(r.Crew, r.Fit.Text,
					class_ => r.Fit.Fit == ModelFit.Rated
						&& r.Crew.Ratings.Split(',', StringSplitOptions.TrimEntries
							| StringSplitOptions.RemoveEmptyEntries)
							.Select(_pilots.InfoFor)
							.Count(c => c?.Class == class_) > 1,
					class_ => r.Fit.Fit == ModelFit.Rated
						&& info?.Class == class_
						&& info.SubType is not null
						&& RosterPay.OfficeExpertiseHeld(r.Crew.Ratings, info.SubType),
					r.Fit.Fit == ModelFit.Rated && info?.Class == role,
					DepartPremiumPercent()),
				r.Crew.ExternalHireUrl,
				r.Crew.ExternalHireLabel,
				r.Fit.Fit,
				r.Fit.Text,
				// A charter row offers the departure when the pilot sits in a
				// country other than the departure's and the destination's,
				// and the destination is within the model's reach.
				Move: search.Where == CrewSearchWhere.Charter && info is not null
					&& r.Crew.LocationIcao != from && fromRegion is not null
					&& RegionOf(r.Crew.LocationIcao) is { } home && home != fromRegion
					&& moveRegion is not null && home != moveRegion
					&& DepartsNow(r.Fit.Fit)
					&& !Near(at, r.Crew.LocationIcao, moveTo) && Within(at,
						new Airfield(info.Mount!, info.PassengerSeats, info.RangeNm),
						r.Crew.LocationIcao, moveTo)))
			.ToList();
		// TotalCount counts every filtered row before paging, so callers can compute the page
		// count.
		return new CrewSearchResult(slice, TotalCount: rows.Count, Page: page, PageSize, from, NearNm);
	}
}
