/*
 * Settles a client's answer to an open undercut offer and computes the odds such offers carry.
 * ResolvePlayNowAsync loads the play, fails it if the client has left that operator, then rolls
 * against OddsPercent to decline or accept. Acceptance frees the client, starts the honour period,
 * records standing and notifies the company before saving. OddsAsync gathers price, upgrade,
 * reputation, trait and budget inputs into an UndercutOddsInput for Undercut.Odds.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class UndercutService : IUndercutService
{
    /// <summary>
    /// Returns 0 when the play is missing or no longer open, so repeat calls do nothing; acceptance
    /// returns 1, and the other outcomes return what EndAsync gives.
    /// </summary>
    public async Task<int> ResolvePlayNowAsync(Guid playId, DateTime now, CancellationToken ct)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var play = await db.UndercutPlays.FirstOrDefaultAsync(p => p.Id == playId, ct);
        if (play is null || play.Status != UndercutStatus.Open) return 0;

        var company = await db.Companies.SingleAsync(ct);
        var client = await db.Clients.FirstOrDefaultAsync(c => c.Id == play.ClientId, ct);
        // A deleted client, or one whose usual operator has changed since the offer, makes the
        // play fail before any roll.
        if (client is null || client.UsualOperatorId != play.OperatorId)
        {
            return await EndAsync(db, company, play, UndercutStatus.Failed,
                Undercut.FailedLine("their next trip", "they no longer fly with that operator."), now, ct);
        }

        // With OddsPercent 40, any roll of 40 or more declines, so only rolls below the odds reach
        // acceptance.
        if (_rolls.Percent() >= play.OddsPercent)
        {
            return await EndAsync(db, company, play, UndercutStatus.Declined,
                Undercut.RegularDeclinedLine(client.Name, play.OperatorName), now, ct);
        }

        client.UsualOperatorId = null;
        // The looking window is LookingDays scaled by the client's style effect: 10 days at an
        // effect of 1.5 gives 15.
        client.LookingUntilUtc = now.AddDays(_options.LookingDays * (_styles is null ? 1.0 : ClientStyles.Effect(client, "Allegiance", "Looking", _styles, 1.0, now)));
        play.HonourUntilUtc = now.AddDays(_options.HonourDays);
        play.Status = UndercutStatus.Won;
        play.ResolvedUtc = now;

        await StandingAsync(db, company.Id, play, "undercut.regular", now, ct);
        await Tell(db, company, "regular", play, Undercut.RegularWonLine(client.Name, play.OperatorName,
            play.DiscountPercent, _options.HonourDays), "Good");
        await SaveAndToastAsync(db, ct);
        return 1;
    }

    private async Task<double> OddsAsync(SaveDbContext db, Trip trip, Client client, Company company, AircraftType offered,
        AircraftClass opClass, decimal price, DateTime now, bool reconsidering, CancellationToken ct)
    {
        var moneyTraits = _money is not null ? ClientMoney.Traits(client, _money) : null;
        var money = _money is not null ? ClientMoney.Of(client, trip.HourlyRate, null, _money) : null;
        IReadOnlyList<ClientTrait> traits = _traits is not null
            ? ClientTraits.Of(client.Id, _traits)
            : Array.Empty<ClientTrait>();
        var hoursOut = Undercut.HoursOut(trip, now);

        var input = new UndercutOddsInput(
            Undercut.GapPercent(trip.Price, price),
            moneyTraits is { } priceTraits && _money is not null
                ? ClientMoney.TenderPriceFactor(priceTraits.Item2, _money) : 1.0,
            Math.Max(0, (int)offered.Class - (int)opClass),
            moneyTraits is { } upgradeTraits && _money is not null
                ? ClientMoney.UpgradeFactor(upgradeTraits.Item2, _money) : 1.0,
            company.Reputation(trip.ClientGroup),
            client.UsualOperatorId == trip.OperatorId,
            client.LookingUntilUtc > now,
            hoursOut,
            traits.Any(t => t.Key == "nervous"),
            traits.Any(t => t.Key == "impatient"),
            await PushyAsync(db, company.Id, client.Id, now, ct),
            money is not null
                && price > Math.Max(0m, money.Budget - (client.TripYear == now.Year ? client.SpentThisYear : 0m)),
            reconsidering,
            Allegiance(client, now));
        return Undercut.Odds(input, _options);
    }
}
