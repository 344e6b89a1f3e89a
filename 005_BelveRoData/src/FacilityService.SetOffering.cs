/*
 * Changes the level of one offering at an owned, unsold FBO and returns messages, where an empty
 * list means the change was made or nothing needed doing. It settles first and takes the FBO's
 * tier from a fuel quote. It then refuses unknown levels, a redundant customs service and upgrades
 * the cash can't cover. Only then does it touch the FBO: it records the scores, schedules
 * line-crew hiring, applies the offerings, recomputes running costs, books the cost and saves
 * once.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

public sealed partial class FacilityService : BelveRo.Data.IFacilityService
{
	public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> SetOfferingAsync(
		System.Guid id, string key, int level, System.Threading.CancellationToken ct = default)
	{
		// The scope from EnterAsync is held until the method returns, so settling and this change
		// run inside it.
		using var _ = await this._game.EnterAsync(ct);
		if (!On) return ["An FBO's offerings aren't open yet."];
		if (!BelveRo.Core.Facilities.FboOfferingRules.Keys.Contains(key)) return ["There's no such offering."];
		await SettleAsync(ct);
		await using var db = await _saveFactory.CreateDbContextAsync(ct);
		// Only what's ours and not sold.
		var fbo = await db.OwnedFbos.SingleOrDefaultAsync(o => o.Id == id && o.SoldUtc == null, ct);
		if (fbo is null) return ["That FBO isn't yours."];
		var quote = await _fuel.QuoteAsync(fbo.AirportIcao, ct);
		// If the quote lists no price for this FBO, its tier falls back to Minor.
		var tier = quote.Prices.FirstOrDefault(p => p.Fbo.Id == fbo.FboId)?.Fbo.Tier ?? BelveRo.Core.Fuel.FboTier.Independent;
		var current = OfferingsOf(fbo, tier);
		var was = BelveRo.Core.Facilities.FboOfferingRules.Level(current, key);
		// Asking for the level already in place returns an empty list and saves nothing.
		if (level == was) return [];
		var chosen = BelveRo.Core.Facilities.FboOfferingRules.With(current, key, level, this.Offer);
		if (chosen is null) return ["That level doesn't exist."];
		if (key == "Customs" && level == 1 &&
		    _pull is { } governments && await governments.AirportOfEntryAsync(fbo.AirportIcao, ct)) return [$"{fbo.AirportIcao} is an airport of entry already: international legs come and go there without the FBO's own customs."];
		var cost = BelveRo.Core.Facilities.FboOfferingRules.UpgradeCost(key, was, level, this.Offer);
		// Cash is read only when the change costs more than zero, so a downgrade or free change
		// skips the check.
		if (cost > 0m && await LedgerQueries.CashAsync(db, ct) is var cash && cash < cost) return [$"It costs {BelveRo.Core.Economy.Usd.Text(cost)}; you have {BelveRo.Core.Economy.Usd.Text(cash)}."];
		var monthlyScaled = _options.MonthlyCost.GetValueOrDefault(quote.Setup.Tier.ToString());
		// The scores are captured before Apply changes the offerings.
		fbo.ScoresFrom = this.EffectiveScores(fbo, tier).ToText();
		fbo.ScoresChangedUtc = Now;
		if (key == "LineCrew")
		{
			// Only an upgrade while Busy with positive HireDays delays the new crew, for example
			// ready three days after Now when HireDays is 3; any other change clears a pending
			// hire.
			if (level > was && Busy && Ops.HireDays > 0d)
			{
				fbo.LineCrewFrom = BelveRo.Core.Facilities.FboOfferingRules.InService(fbo, tier, Now, this.Offer).LineCrew;
				fbo.LineCrewReadyUtc = Now.AddDays(Ops.HireDays);
			}
			else
			{
				fbo.LineCrewFrom = 0;
				fbo.LineCrewReadyUtc = null;
			}
		}
		Apply(fbo, chosen);
		fbo.MonthlyCost = BelveRo.Core.Facilities.FboOfferingRules.RunningCost(monthlyScaled, chosen, this.CameWith(fbo, tier), this.Offer);
		var what = BelveRo.Core.Facilities.FboOfferingRules.Name(key) + ": " + BelveRo.Core.Facilities.FboOfferingRules.LevelName(key, level, this.Offer);
		if (cost > 0m) Book(db, fbo.CompanyId, BelveRo.Core.Domain.LedgerCategory.FboCosts, -cost, $"{fbo.Name} at {fbo.AirportIcao}: {what}", Now);
		// Forget runs only after the save completes.
		await db.SaveChangesAsync(ct); _pull?.Forget();
		this._logger.LogInformation("FBO {Name} at {Icao}: {What} for {Cost:N0} USD; running costs {Monthly:N0} USD a month", fbo.Name, fbo.AirportIcao, what, cost, fbo.MonthlyCost);
		return [];
	}
}
