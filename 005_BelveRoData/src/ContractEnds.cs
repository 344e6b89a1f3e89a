/*
 * Ends one contract for a client-side reason and returns how many booked trips were released. It
 * gathers the contract and its occurrences from both the change tracker and the database, then
 * branches on status. A Won contract is cancelled and its occurrences deleted. An InForce contract
 * has its open occurrences cancelled and their booked trips released before it is tallied and
 * ended. Any other status is left alone. The tell callback gets the company to notify and the
 * message; nothing here saves.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Ending a charter for the CLIENT's reason. A contract still on offer is withdrawn; one
/// in force ends, its open occurrences are cancelled and their booked trips released. One
/// method, so a live context and a test's own context cannot drift apart on what a
/// walked-away occurrence's trip becomes.
/// </summary>
internal static class ContractEnds
{
	public static async Task<int> ForClientAsync(
		SaveDbContext save, Guid contractId, string why, DateTime now,
		Action<Guid, string> tell, CancellationToken ct)
	{
		// A contract already attached to this context resolves from the change tracker
		// instead of the database, so its pending in-memory state is the one that is ended.
		var c = save.Contracts.Local.FirstOrDefault(x => x.Id == contractId) ??
				await save.Contracts.IgnoreQueryFilters(["Company"]).FirstOrDefaultAsync(x => x.Id == contractId, ct);
		// An unknown id does nothing and returns 0, with no notice sent.
		if (c is null)
		{
			return 0;
		}

		// Tracked occurrences come first, including added but unsaved ones. A tracking query hands
		// back the already tracked instance for a known key, so the reference Contains check keeps
		// each occurrence once.
		var rows = save.ContractOccurrences.Local.Where(o => o.ContractId == c.Id).ToList();
		foreach (var o in await save.ContractOccurrences.Where(o => o.ContractId == c.Id).ToListAsync(ct))
		{
			if (!rows.Contains(o))
			{
				rows.Add(o);
			}
		}

		// A Won offer never went into force, so its occurrences are deleted rather than cancelled,
		// no trip is released, and the notice goes to the offered company if there is one.
		if (c.Status == ContractStatus.Offered)
		{
			c.Status = ContractStatus.Ended;
			c.EndedUtc = now;
			c.EndNote = why;
			save.ContractOccurrences.RemoveRange(rows);
			var who = c.OfferedToCompanyId;
			if (who.HasValue)
			{
				tell(who.Value, $"{why} The offer is withdrawn.");
			}

			return 0;
		}

		// Ended, Cancelled and other statuses return 0 untouched, so a second call on an ended
		// contract changes nothing.
		if (c.Status != ContractStatus.Active)
		{
			return 0;
		}

		// Trip ids come from Filed or Operating occurrences; with none, the database is not
		// queried.
		var tripIds = rows.Where(o => o.Status is OccurrenceStatus.Booked)
			.Select(o => o.TripId!.Value).ToList();
		// All trips are fetched in one query over the collected ids, never one per occurrence.
		var tripsById = tripIds.Count == 0
			? []
			: await save.Trips.IgnoreQueryFilters(["Company"]).Where(t => tripIds.Contains(t.Id)).ToListAsync(ct);
		var released = 0;
		foreach (var o in rows.Where(o =>
			         o.Status is OccurrenceStatus.Scheduled or OccurrenceStatus.Booked))
		{
			var t = o.TripId is { } id ? tripsById.FirstOrDefault(x => x.Id == id) : null;
			// An occurrence whose trip is MarshallerReady is left as it is; otherwise it is
			// cancelled, and a Booked trip is also released and counted. For example, one Booked
			// and one tripless Planned occurrence give 1.
			if (t is null || t.Status != TripStatus.Accepted)
			{
				if (t is not null && t.Status == TripStatus.Booked)
				{
					ContractRules.Release(t, why);
					t.SettledUtc = now;
					released++;
				}

				o.Status = OccurrenceStatus.Cancelled;
				o.Note = why;
				o.SettledUtc = now;
			}
		}

		// Tally receives the rows after the cancellations above, so it sees their new statuses.
		ContractRules.Tally(c, rows);
		c.Status = ContractStatus.Ended;
		c.EndedUtc = now;
		c.EndNote = why;
		// An existing renewal decision time is kept, and the time is filled in only when unset.
		c.RenewalDecidedUtc ??= now;
		var holder = c.CompanyId;
		if (holder.HasValue)
		{
			tell(holder.Value, why);
		}

		return released;
	}
}
