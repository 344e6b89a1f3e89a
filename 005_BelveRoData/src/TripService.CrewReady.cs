/*
 * Gets one crew member to a leg's departure airport and returns a copy of the check with a warning
 * when needed. At that airport, it only warns if they are still arriving. From elsewhere, it adds
 * a charge, a travel duty and a ticket to the context, then moves them.
 */
using Microsoft.EntityFrameworkCore;
using System.Globalization;

using BelveRo.Core.Domain;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Economy;
using BelveRo.Core.Charters;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
	async Task<OfpCheck> EnsureCrewReadyAsync(
		SaveDbContext db, Company company, CrewMember p, Trip trip,
		TripLeg leg, OfpCheck check, string role, CancellationToken ct)
	{
		CultureInfo inv = CultureInfo.InvariantCulture;
		if (p.LocationIcao == leg.FromIcao)
		{
			if (p.ArrivesUtc is DateTime dutyEnds && dutyEnds > Now)
			{
				// The record copy gets its own Warnings list, so the caller's check is left
				// unchanged.
				OfpCheck stillResting = check with {
				Warnings = [.. check.Warnings,
						string.Create(inv,
								$"{p.Name}, {role}, lands at {leg.FromIcao} "
								+ $"{dutyEnds:ddd HH:mm}Z "
								+ $"by airline.")] };
				return stillResting;
			}
			return check;
		}
		// An unknown distance counts as 0 nm; rounding keeps fare, hours and the N0 text on one
		// figure.
		Double nm = Math.Round(
				await DistanceNmAsync(p.LocationIcao, leg.FromIcao, ct) ?? 0.0);
		Decimal fare = Travel.TicketUsd(nm, _charter.Freelance);
		// Someone still in transit starts this trip when they land, e.g. landing 14:00 with Now
		// 12:00 starts at 14:00.
		DateTime dutyStart = p.ArrivesUtc is { } t && t > Now
				? t : Now;
		DateTime dutyEnd = dutyStart.AddHours(
				Travel.Hours(nm, _charter.Freelance, false));
		db.LedgerEntries.Add(new LedgerEntry
		{
			CompanyId = company.Id, OccurredUtc = Now,
			Category = LedgerCategory.CrewTravel, Amount = -fare,
			TripId = trip.Id,
			Description = $"Airline ticket for {p.Name}: "
						  + $"{p.LocationIcao}→{leg.FromIcao} ({nm:N0} nm)",
		});
		db.CrewDuties.Add(new CrewDutyPeriod
		{
			CompanyId = company.Id, CrewMemberId = p.Id,
			StartUtc = dutyStart, EndUtc = dutyEnd,
			Kind = CrewDutyKind.Travel, TripId = trip.Id,
		});
		db.TravelTickets.Add(TravelTickets.New(
				company.Id, p.Id, p.Name, TicketKind.Airline,
				p.LocationIcao, leg.FromIcao, dutyStart, dutyEnd, fare,
				""));
		String done = string.Create(inv,
				$"{p.Name}, {role}, flies from {p.LocationIcao} "
				+ $"({Usd.Text(fare)}), landing {dutyEnd:ddd HH:mm}Z.");
		// Moved only after the message is built, so it still names the origin airport.
		p.LocationIcao = leg.FromIcao;
		p.ArrivesUtc = dutyEnd;
		OfpCheck flown = check with { Warnings = [.. check.Warnings, done] };
		return flown;
	}
}
