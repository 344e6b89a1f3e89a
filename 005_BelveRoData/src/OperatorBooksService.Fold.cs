/*
 * Closes a bankrupt operator in one pass. It posts a regional closure notice, releases the
 * operator's base and notifies that base's owner, then opens an estate or lists idle aircraft for
 * sale. It also removes unstarted freelance trips, soft-deletes non-player bids and frees regular
 * clients. Tracked changes wait for the caller's save, but the bid updates run against the
 * database at once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Data;

public sealed partial class OperatorBooksService
{
	private async Task FoldAsync(SaveDbContext db, Operator op, IReadOnlyDictionary<string, AircraftType> types,
		Func<OperatorAircraft, bool> idle, DateTime now, CancellationToken ct)
	{
		op.FoldedUtc = now;
		// The idle count is appended only when above zero, so with three idle aircraft the
		// headline ends ": 3 aircraft for sale at" the home field.
		_lines.Add(NewsPost.Region(op.RegionId, "operator.closed",
			$"{Described(op)} closes after {op.DaysInRed} days in the red"
			+ (op.Fleet.Count(idle) is > 0 and var left ? $": {NewsText.Number(left)} aircraft for sale at {op.HomeIcao}" : ""),
			$"operator.closed:{op.Id:N}")
			with { Weight = 60, Tone = "Warn", OperatorId = op.Id });
		// It leaves the base it stood on, and the owner of that FBO is told.
		if (op.BaseFboId is string baseId)
		{
			// Bypasses the Company filter and takes the earliest unsold ownership record, and no
			// post is made when there is none.
			var ownerId = await db.OwnedFbos.IgnoreQueryFilters(["Company"]).AsNoTracking()
				.Where(x => x.FboId == baseId && x.SoldUtc == null)
				.OrderBy(x => x.AcquiredUtc)
				.Select(x => x.CompanyId).FirstOrDefaultAsync(ct);
			if (ownerId is { } owner)
				_lines.Add(NewsPost.Company(owner, "fbo.tenant.left",
					op.Name + " has closed: it no longer bases at your FBO at " + op.HomeIcao,
					$"fbo.tenant.left:{op.Id:N}:{baseId}:{now:yyyyMMdd}")
					with { Tone = "Warn" });
			op.BaseFboId = null;
			op.BaseGallonsPerDay = 0;
		}
		var fleetIds = op.Fleet.Select(a => a.Id).ToList();
		// Short-circuits when _acquisition is null, leaving estate false.
		var estate = acquisitions is not null && await AcquisitionService.TryOfferEstateAsync(op, acquisitions,
			op.Fleet.Where(idle).Where(a => types.ContainsKey(a.TypeName))
				.Select(a => new EstateItem(a, types[a.TypeName], FoldPrice(a, types[a.TypeName], now))).ToList(),
			db, ct, worldFactory, now, economy, fleetOptions, _lines);
		// Idle aircraft whose type is missing from types are not listed.
		foreach (var a in estate ? new List<OperatorAircraft>() : op.Fleet.Where(idle).ToList())
			if (types.TryGetValue(a.TypeName, out var t))
				List(db, op, a, t, now, options.FoldAskingPercent, $"{op.Name}, closing down", paid: false);
		// Only unstarted trips with no company are removed, whether they are tied to the operator
		// or to any of its aircraft.
		var freelance = await db.Trips.Where(t => t.IsFreelance && t.Status == TripStatus.Open
			&& t.CompanyId == null && (t.OperatorId == op.Id || t.OperatorAircraftId != null && fleetIds.Contains(t.OperatorAircraftId!.Value)))
			.ToListAsync(ct);
		db.Trips.RemoveRange(freelance);
		await db.TenderBids.Where(b => !b.IsPlayer && b.OperatorId == op.Id && b.DeletedUtc == null)
			.ExecuteUpdateAsync(s => s.SetProperty(b => b.DeletedUtc, now), ct);
		await db.ContractBids.Where(b => !b.IsPlayer && b.OperatorId == op.Id && b.DeletedUtc == null)
			.ExecuteUpdateAsync(s => s.SetProperty(b => b.DeletedUtc, now), ct);
		// When an estate opened, clients keep their operator and the log reports zero regulars.
		var clients = estate ? new List<Client>() : await db.Clients.Where(c => c.UsualOperatorId == op.Id).ToListAsync(ct);
		foreach (var c in clients)
		{
			c.UsualOperatorId = null;
			c.LookingUntilUtc = now.AddDays(options.RegularsLookingDays);
		}
		logger.LogInformation("{Operator} ({Region}) closed after {Days} days in the red: {Gigs} gigs off the board, {Regulars} regulars looking",
			op.Name, op.RegionId, op.DaysInRed, freelance.Count, clients.Count);
	}

	/// <summary>The day's closings, then its foundings. An operator in the red for
	/// <see cref="OperatorOptions.FoldAfterDaysInRed"/> days folds, the longest in the red first, within the week's
	/// <see cref="OperatorOptions.MaxFoldsPerWeek"/> and one a region every <see cref="OperatorOptions.RegionFoldEveryDays"/>
	/// days; its busy aircraft stay out of the sale. New operators are founded within the week's
	/// <see cref="OperatorOptions.MaxFoundsPerWeek"/>.</summary>
	private async Task<(int Folded, int Founded)> CloseAndStartAsync(SaveDbContext db,
		IReadOnlyDictionary<string, AircraftType> types, DateTime now, CancellationToken ct)
	{
		var week = now.AddDays(-7);
		var regionSince = now.AddDays(-options.RegionFoldEveryDays);
		var all = await db.Operators.Include(o => o.Fleet).ToListAsync(ct);
		var busy = await BusyAsync(db, now, ct);
		var folds = options.MaxFoldsPerWeek - all.Count(o => o.FoldedUtc >= week && o.MergedUtc is null);
		var folded = 0;
		foreach (var op in all.Where(o => o.FoldedUtc is null && o.BooksFromUtc is not null
				&& OperatorBooks.ShouldFold(o.DaysInRed, options)).OrderByDescending(o => o.DaysInRed).ThenBy(o => o.Id).ToList())
		{
			if (folded >= folds) break;
			if (all.Any(o => o.RegionId == op.RegionId && o.FoldedUtc >= regionSince)) continue;
			await FoldAsync(db, op, types, a => !busy.Contains(a.Id), now, ct);
			folded++;
		}
		var founded = await FoundAsync(db, types, all.Where(o => o.FoldedUtc is null).ToList(),
			options.MaxFoundsPerWeek - all.Count(o => o.FoundedUtc >= week), now, ct);
		return (folded, founded);
	}
}
