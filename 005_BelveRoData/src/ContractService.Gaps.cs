/*
 * The contract book's small shared pieces its halves read under one name: running a pass under the
 * game lock, and the weekly roll of a loyal client's direct offer.
 */
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    /// <summary>Runs the work inside the game lock; a caller already holding it joins its hold.</summary>
    private async Task<T> RunLockedAsync<T>(Func<Task<T>> work)
    {
        using var _ = await _game.EnterAsync();
        return await work();
    }

    /// <summary>
    /// Whether this relation's client offers its company a contract directly this week: a stable
    /// roll per client, company and week under DirectOfferPercentPerWeek.
    /// </summary>
    private bool DirectOfferDue(ClientRelation r, string week) =>
        ContractRules.StableUnit($"{r.ClientId:N}:{r.CompanyId:N}:direct:{week}") * 100 < options.DirectOfferPercentPerWeek;
}
