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
		var estate = acquisitions is not null && await AcquisitionService.OpenEstateAsync(db, GetEffects, op,
			op.Fleet.Where(idle).Select(a => new EstateItem(a.Id, a.TypeName)).ToList(),
			acquisitions, GetAircraft, _collapseKind, now, _lines, ct);
		// Idle aircraft whose type is missing from types are not listed.
		foreach (var a in op.Fleet.Where(idle).ToList())
			if (types.TryGetValue(a.TypeName, out var t))
				List(db, op, a, t, now, options.FoldAskingPercent, $"{op.Name}, closing down", auto: false);
		// Only unstarted trips with no company are removed, whether they are tied to the operator
		// or to any of its aircraft.
		var freelance = await db.Trips.Where(t => t.IsFreelance && t.Status == TripStatus.Planning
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
}
