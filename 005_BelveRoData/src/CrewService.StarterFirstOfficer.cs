/*
 * Works out when a jet's crew is next free, what a day pilot costs, which trip still needs a
 * captain, and hires a starter first officer. CrewEndsAsync looks at other unfinished crew legs
 * and booked trips on the same jet and pushes the trip's start behind them.
 * HireStarterFirstOfficerAsync holds the game lock and uses its own context for the whole hire. It
 * turns down single-pilot types and fleets that already employ a rated pilot. It then tries to
 * claim a rated regional candidate, otherwise builds a new pilot, prices them, charges the first
 * month through Pay, and saves once at the end.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Pilot;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
	/// <summary>
	/// When the crew of a trip is released: the trip's planned span, pushed
	/// back behind whatever the same jet still flies before it, plus the
	/// release time after block-in.
	/// </summary>
	private async Task<DateTime> CrewEndsAsync(
		SaveDbContext db, Trip trip, Guid aircraftId, DateTime now, CancellationToken ct)
	{
		var timing = TripTimings.Of(trip, now, _economy.Penalties);
		// The duration is kept apart so that a later start moves the whole span and does not
		// shorten it.
		var duration = timing.PlannedEndUtc - timing.PlannedUtc;
		var start = timing.PlannedUtc;

		// This is the latest block-in among this jet's live legs on other trips that report before
		// this trip starts; an actual block-in is used in preference to the planned one.
		var crewIn = await db.CrewLegs.AsNoTracking()
			.Where(l => l.AircraftId == aircraftId && l.TripId != trip.Id
				&& l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled
				&& l.PlannedReportUtc < start)
			.MaxAsync(l => (DateTime?)(l.BlockInUtc ?? l.PlannedBlockInUtc), ct);

		// These trips are loaded first and timed in memory, because TripTimings.Of is C# code and
		// cannot run inside the query.
		var booked = await db.Trips.AsNoTracking()
			.Include(t => t.Legs)
			.Where(t => t.Id != trip.Id && t.Status == TripStatus.Booked
				&& t.BookedCaptainId != null && t.BookedAircraftId == aircraftId)
			.ToListAsync(ct);

		// Max skips nulls, so busyUntil is the latest end among earlier booked trips and crewIn,
		// and is null only when none of them exists.
		var busyUntil = booked
			.Select(q => TripTimings.Of(q, now, _economy.Penalties))
			.Where(q => q.PlannedUtc < start)
			.Select(q => (DateTime?)q.PlannedEndUtc)
			.Append(crewIn)
			.Max();

		if (busyUntil is { } busy)
		{
			// For example, busy at 10:00 with 30 release and 60 report minutes gives ready at
			// 11:30; a planned 11:00 start then moves to 11:30, and a start already later than
			// that is left alone.
			var ready = busy.AddMinutes(_crewOptions.Ai.Duty.ReleaseMinutes + _crewOptions.ReportMinutesBeforeDeparture);
			if (ready > start)
				start = ready;
		}

		// Continuing the example, a two-hour trip ends at 13:30, so the crew is released at 14:00.
		return start + duration + TimeSpan.FromMinutes(_crewOptions.Ai.Duty.ReleaseMinutes);
	}

	/// <summary>Says why a day pilot hired now would be gone before the leg leaves, or null.</summary>
	private string? LegAfterTheDay(Trip trip, TripLeg leg, DateTime now)
	{
		var gone = now.AddHours(_crewOptions.QuickHireHours);
		// There is nothing to say when the leg has no ready time or leaves at or before the hour
		// the day pilot is gone.
		if (TripRules.ReadyFromUtc(trip, leg) is not { } leaves || leaves <= gone)
			return null;

		// Invariant culture keeps the day name in English; the Z marks the time as UTC.
		return string.Create(CultureInfo.InvariantCulture,
			$"The leg leaves {leaves:ddd HH:mm}Z, after a day pilot hired now is gone. Hire one nearer its time.");
	}

	private decimal DayPilotPay(AircraftType type, CrewRole role = CrewRole.FirstOfficer)
	{
		// Captains are priced with YearlyFor, and every other role with PerPilotYearly.
		var yearly = role == CrewRole.Captain
			? CrewRules.YearlyFor(CrewRole.Captain, type, _economy.CostsFor(type.JetCardName))
			: CrewRules.PerPilotYearly(type, _economy.CostsFor(type.JetCardName));
		// The yearly pay is turned into a day rate with QuickHireMinHours as the hours figure, and
		// that rate then becomes the quick-hire day pay.
		return CrewRules.QuickHireDayPay(CrewRules.Pay(yearly, (double)_crewOptions.QuickHireMinHours, _crewOptions).DayRate, _crewOptions);
	}

	private static async Task<(Trip? Trip, TripLeg? Leg)> TripInHandAsync(SaveDbContext db, CancellationToken ct)
	{
		var trip = await db.Trips
			.Include(t => t.Legs)
			.FirstOrDefaultAsync(t => t.Status == TripStatus.Accepted && t.CaptainId == null && !t.IsFreelance, ct);
		// The leg returned is whatever TripRules.NextLeg picks for the trip, and is null whenever
		// no trip is found.
		return trip is null ? (null, null) : (trip, TripRules.NextLeg(trip));
	}

	private static async Task<Aircraft?> AircraftOfAsync(SaveDbContext db, Trip trip, CancellationToken ct)
	{
		// This takes the first leg that names an aircraft; if that jet is not found, or no leg
		// names one, the first active aircraft is used instead.
		if (trip.Legs.Select(l => l.AircraftId).FirstOrDefault(a => a.HasValue) is { } id)
		{
			return await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == id, ct)
				?? await FleetQueries.ActiveAircraftAsync(db, ct, false);
		}

		return await FleetQueries.ActiveAircraftAsync(db, ct, false);
	}

	/// <summary>The first officer already seated on the trip, if he is at hand and rated on the type.</summary>
	private async Task<CrewMember?> SeatedAsync(
		SaveDbContext db, Trip trip, string icao, AircraftRatingInfo info, CancellationToken ct)
	{
		if (trip.CopilotId is not { } id)
			return null;

		var seated = await db.Crew.AsNoTracking()
			.FirstOrDefaultAsync(c => c.Id == id && c.Status == CrewStatus.Hired, ct);

		// The pilot is kept only when FirstOfficerNotAboard gives no reason and their ratings
		// cover the type.
		return seated is not null
			&& CrewRules.FirstOfficerNotAboard(seated, icao, Now, _crewOptions) == null
			&& CrewRules.Rated(seated.Ratings, info)
				? seated
				: null;
	}

	/// <summary>
	/// Hires a first officer for the jet: the regional candidate at its
	/// airport when one is rated and can be claimed, otherwise a newly made
	/// pilot. The first month is paid at once.
	/// </summary>
	public async Task<(bool, string)> HireStarterFirstOfficerAsync(
		Guid aircraftId, CancellationToken ct = default, decimal? monthly = null)
	{
		using var _ = await _game.EnterAsync(ct);
		await using var db = await _saves.CreateDbContextAsync(ct);

		var jet = await db.Aircraft.Include(a => a.Type).SingleOrDefaultAsync(a => a.Id == aircraftId, ct);
		var type = jet?.Type;
		if (jet is null || type is null)
			return (false, "No aircraft to crew.");
		if (!CrewRules.NeedsFirstOfficer(type))
			return (false, "The " + type.DisplayName + " is single-pilot: no first officer needed.");

		var info = _pilots.InfoFor(type.JetCardName);
		// Any employed pilot rated on the type blocks the hire, whatever role that pilot holds.
		var hired = await db.Crew.AsNoTracking().Where(c => c.Status == CrewStatus.Hired).ToListAsync(ct);
		if (hired.Any(c => CrewRules.Rated(c.Ratings, info)))
			return (false, "A pilot rated on it is hired already.");

		var company = await db.Companies.SingleAsync(ct);
		var types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);

		// When the jet's airport has no region, candidates are skipped and a pilot is generated.
		var regionId = RegionOf(jet.LocationIcao);
		var candidate = regionId is null
			? null
			: (await CandidatesAsync(regionId, ct))
				.Select(v => v.Pilot)
				.FirstOrDefault(c => CrewRules.Rated(c.Ratings, info));

		CrewMember fo;
		if (candidate is not null)
		{
			fo = await db.Crew.SingleAsync(c => c.Id == candidate.Id, ct);
			// If the claim fails, candidate is set to null and the hire falls through to a
			// generated pilot.
			if (!await ClaimAsync(db, fo.Id, company.Id, ct))
				candidate = null;
		}

		if (candidate is null)
		{
			var (first, last) = Names();
			await EnsureNamesAsync(ct);
			var region = Regions().FirstOrDefault(r => r.Id == regionId)
				?? new Region(regionId ?? "", jet.LocationIcao, RegionSize.Mid,
					new HashSet<string> { jet.LocationIcao }, "N%##@@", false, "", null);

			fo = NewCandidate(region, jet.LocationIcao, first, last, types, new Random(), Now, null);
			// Because ratings is a set, adding ME and the type rating never duplicates an entry;
			// it is joined back with ';'.
			var ratings = CrewRules.Ratings(fo.Ratings).ToHashSet();
			ratings.Add("ME");
			if (info?.TypeRating is { } typeRating)
				ratings.Add(typeRating);
			fo.Ratings = string.Join(';', ratings);
			// A generated pilot never has fewer hours than the quick-hire minimum.
			fo.TotalHours = Math.Max(fo.TotalHours, (double)_crewOptions.QuickHireMinHours);
			db.Crew.Add(fo);
		}
		else
		{
			fo = await db.Crew.SingleAsync(c => c.Id == candidate.Id, ct);
		}

		fo.LocationIcao = jet.LocationIcao;
		fo.HomeIcao = jet.LocationIcao;
		(fo.MonthlySalary, fo.DayRate) = PayFor(CrewRules.Ratings(fo.Ratings), fo.TotalHours, fo.Service,
			fo.Discipline, Handling(fo), CrewRole.FirstOfficer, types);

		if (monthly is { } asked && asked > 0m)
		{
			fo.MonthlySalary = asked;
			fo.DayRate = Math.Round(asked * (decimal)_crewOptions.DayRatePercentOfMonthly / 100m, 0, MidpointRounding.AwayFromZero);
		}

		fo.CompanyId = company.Id;
		fo.Status = CrewStatus.Hired;
		fo.Contract = CrewContract.Monthly;
		fo.HiredUtc = Now;
		fo.AvailableUntilUtc = null;
		fo.Role = CrewRole.FirstOfficer;
		// Handling is filled in only when it is still zero.
		if (fo.Handling == 0)
			fo.Handling = Handling(fo);

		// The charge is a negative Salaries entry, and the next pay date falls one month later.
		Pay(db, company, fo, Now, "Salary: " + fo.Name + ", first month");
		fo.NextPayUtc = Now.AddMonths(1);

		// A claimed candidate is saved through SaveClaimedAsync, and a generated pilot through a
		// plain SaveChangesAsync.
		if (candidate is not null)
			await SaveClaimedAsync(db, fo.Id, company.Id, ct);
		else
			await db.SaveChangesAsync(ct);

		_log.LogInformation("Starter first officer: {Name} for the {Type} at {Icao}, {Salary}/month ({Source})",
			fo.Name, type.JetCardName, jet.LocationIcao, fo.MonthlySalary,
			candidate is null ? "generated" : "regional candidate");

		return (true, $"{fo.Name} joins as your first officer on the {type.DisplayName}, at {jet.LocationIcao}, {Usd.Text(fo.MonthlySalary)} a month.");
	}

	private static void Pay(SaveDbContext db, Company company, CrewMember c, DateTime when, string text)
	{
		// This only adds the entry to the context; it is stored by the caller's save.
		db.LedgerEntries.Add(new LedgerEntry
		{
			CompanyId = company.Id,
			OccurredUtc = when,
			Category = LedgerCategory.CrewPay,
			Amount = -c.MonthlySalary,
			Description = text,
		});
	}

	private CrewView View(CrewMember c)
	{
		var held = CrewRules.Ratings(c.Ratings);
		// The pilot can fly every type whose info CanFly accepts with the held ratings; the view's
		// other fields stay null.
		var flies = _pilots.Infos
			.Where(i => RatingRules.CanFly(held, i))
			.Select(i => i.TypeName)
			.ToList();
		return new CrewView(c, flies, null, null, null, null, null, null);
	}
}
