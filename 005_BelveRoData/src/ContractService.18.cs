/*
 * Cancels a signed contract by marking the company's own player bids on it as lost at the current
 * game time, all while the game lock is held.
 */
using Microsoft.EntityFrameworkCore;

using BelveRo.Core;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
	public async Task CancelAsync(Guid contractId, CancellationToken ct)
	{
		using IDisposable _ = await _game.EnterAsync(ct);
		SaveDbContext db = await dbFactory.CreateDbContextAsync(ct);
		try
		{
			Contract? contract = await db.Contracts
				.AsNoTracking()
				.SingleOrDefaultAsync(x => x.Id == contractId, ct);
			if (contract is null || contract.Status != ContractStatus.Active)
				return;

			DateTime now = Now;
			// SingleAsync throws unless exactly one company row exists.
			Company company = await db.Companies.AsNoTracking().SingleAsync(ct);
			// ExecuteUpdateAsync writes straight to the database, so no bids are loaded and no
			// SaveChanges call is needed.
			await db.ContractBids
				.Where(b => b.ContractId == contractId && b.IsPlayer && b.CompanyId == company.Id)
				.ExecuteUpdateAsync(u => u
					.SetProperty(b => b.Status, BidStatus.Lost)
					.SetProperty(b => b.ResolvedUtc, now),
				ct);
		}
		finally
		{
			if (db is not null)
				await db.DisposeAsync();
		}
	}
}
