/*
 * Serves airport ramp views, parking layouts, news lines and a kept stand. Ramp snapshots and
 * parking layouts sit in in-memory maps keyed by field and expire after Keep. RampAsync reads each
 * field once for all viewers, then filters and marks aircraft and movements for the calling
 * company. Expired entries are swept only when a fresh read is stored.
 */
namespace BelveRo.Data;

using System.Collections.Concurrent;
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using BelveRo.Core.Airports;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Ramp;

public sealed partial class OperatorService : IOperatorService
{
	private static readonly TimeSpan NamesKeep = TimeSpan.FromHours(1);

	// The lines whose headline carries one of the name variants: the
	// newest fifty per name, de-duplicated, newest first, strictly inside
	// the news window.
	private async Task<IReadOnlyList<OperatorNewsLine>> OwnNewsAsync(Guid companyId, IReadOnlyList<string> names, CancellationToken ct)
	{
		// The window is at least one day, so NewsDays of 0 or less still gives one day.
		var since = Now.AddDays(-Math.Max(1, options.Pages.NewsDays));
		await using var db = await saveFactory.CreateDbContextAsync(ct);

		var lines = new List<NewsItem>();
		// Each distinct name gets its own query. Contains is a rough database filter that
		// OperatorPages.Names rechecks in memory, and that recheck runs after Take(50), so fewer
		// than fifty lines may survive for a name.
		foreach (var name in names.Distinct(StringComparer.Ordinal))
			lines.AddRange((await db.NewsItems.AsNoTracking().IgnoreQueryFilters(["Company"])
				.Where(n => n.AtUtc >= since && n.Scope == NewsScope.Company && n.CompanyId == companyId
					&& n.Headline.Contains(name))
				.OrderByDescending(n => n.AtUtc).Take(50)
				.ToListAsync(ct)).Where(n => OperatorPages.Names(n.Headline, name)));

		// A line matched by several names appears once, and the merged lists are reordered newest
		// first.
		return [.. lines.DistinctBy(n => n.Id).OrderByDescending(n => n.AtUtc)
			.Select(n => new OperatorNewsLine(n.AtUtc, n.Headline, n.Tone, n.Icao))];
	}

	// A field key is 2..8 ASCII letters or digits. Anything else is not a
	// field and leaves no lookup behind.
	internal static bool IsRampKey(string icao) => icao.Length is >= 2 and <= 8 && icao.All(char.IsAsciiLetterOrDigit);

	public async Task<AirportRamp> RampAsync(string icao, CancellationToken ct = default)
	{
		icao = (icao ?? "").Trim().ToUpperInvariant();
		// An invalid key returns an empty ramp without a viewer lookup or cache entry.
		if (!IsRampKey(icao)) return new AirportRamp("", [], [], 0, Now);

		var (company, _) = await ViewerAsync(ct);

		// The read is shared; who is asking is not part of what was read,
		// so one snapshot serves everybody and each caller is dealt their
		// own marks. Expired entries are dropped whenever a field is read
		// again, so the map does not fill with fields nobody returns to.
		if (!_ramps.TryGetValue(icao, out var kept) || kept.Until <= Now)
		{
			var read = await OperatorAsync(icao, null, ct);
			kept = (Now + Keep, read.ramp, read.rampCompanies, read.controlled, read.moveCompanies);
			_ramps[icao] = kept;

			var now = Now;
			foreach (var stale in _ramps) if (stale.Value.Until <= now) _ramps.TryRemove(stale);
		}

		var me = company?.Id;
		// Owner is parallel to Aircraft by index. An aircraft stays when it has no owner, belongs
		// to the viewer, or its owner is not in Yours. For example, an aircraft owned by A, with A
		// in Yours, is hidden from viewer B but shown to A, marked IsYours with A's name.
		var aircraft = kept.Data.Aircraft.Select((a, i) => (a, owner: kept.Owner[i]))
			.Where(x => x.owner is not { } id || id == me || !kept.Yours.Contains(id))
			.Select(x => me is { } id && x.owner == id ? x.a with { IsYours = true, Owner = company!.Name } : x.a)
			.ToList();
		// Movements may be null, and then the result is null too. MoverOwner is parallel to it by
		// index.
		var movements = kept.Data.Movements?.Select((m, i) => (m, owner: kept.MoverOwner[i]))
			.Where(x => x.owner is not { } id || id == me || !kept.Yours.Contains(id))
			.Select(x => me is { } id && x.owner == id ? x.m with { IsYours = true, Owner = company!.Name } : x.m)
			.ToList();

		return kept.Data with { Aircraft = aircraft, Movements = movements };
	}

	public async Task<RampParking> ParkingAsync(string icao, CancellationToken ct = default)
	{
		icao = (icao ?? "").Trim().ToUpperInvariant();
		// Parking keys are narrower than ramp keys (3 to 4 characters). Invalid input returns an
		// empty layout under the normalized key and is not cached.
		if (icao.Length is < 3 or > 4 || !icao.All(char.IsAsciiLetterOrDigit)) return new RampParking(icao, new Dictionary<string, string>());

		if (_parkings.TryGetValue(icao, out var kept) && kept.Until > Now) return kept.Data;

		var read = await ReadParkingAsync(icao, ct);
		var now = Now;
		_parkings[icao] = (now + Keep, read);
		foreach (var stale in _parkings) if (stale.Value.Until <= now) _parkings.TryRemove(stale);

		return read;
	}

	// The stand a loyal company last chose at a handler, when its tier
	// there still keeps one for it.
	public async Task<ChosenStand?> KeptStandAsync(string fboId, CancellationToken ct = default)
	{
		// Returns null when loyalty is off or absent, when there is no viewer, or when the tier
		// keeps no stand.
		if (string.IsNullOrWhiteSpace(fboId) || facilityOptions?.Loyalty is not { Enabled: true } loyalty) return null;

		var (company, _) = await ViewerAsync(ct);
		if (company is null) return null;

		await using var db = await saveFactory.CreateDbContextAsync(ct);
		if (!FboLoyalty.KeepsStand(await FboLoyaltyReads.TierAsync(db, company.Id, fboId, Now, loyalty, ct, null))) return null;

		var stand = await FboLoyaltyReads.LastStandAsync(db, company.Id, fboId, ct);
		return ChosenStand.FromJson(stand);
	}

	/// <summary>
	/// Sort rank for ramp categories; any unlisted value sorts last at 5.
	/// </summary>
	internal static int WhatOrder(RampWhat what) => what switch
	{
		RampWhat.Parked => 0,
		RampWhat.Due => 1,
		RampWhat.Landed => 2,
		RampWhat.Flying => 3,
		RampWhat.Leaving => 4,
		_ => 5,
	};

	private sealed record FieldArrival(string FboId, DateTime LandsUtc, Guid? CompanyId);

	private sealed partial record Kept(DateTime Until, OperatorProfile Profile,
		IReadOnlyList<(string, OperatorBooking)> Bookings, IReadOnlyList<string> FormerNames);
}
