/*
 * Settles an operator deal whose closing date has arrived, all inside one transaction. The deal
 * either fails, because the seller is gone or the company is short of cash, or it closes. On
 * closing, the price is paid and aircraft, leases, pilots and regular clients move to the player's
 * company, and the seller's bids, plays and offers are withdrawn. The price is split into
 * per-aircraft shares for the lot being sold and a remainder for the business itself. Each share
 * is booked with its aircraft and, when the deal is financed, backed by its own loan. Aircraft
 * that are busy or rented out join later and stay in the seller's fleet until then.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using BelveRo.Core.Clients;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Finance;
using BelveRo.Core.Market;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
namespace BelveRo.Data;

public sealed partial class AcquisitionService : IAcquisitionService
{
                /// <summary>
                /// Returns 0 when there is nothing to settle yet, the result of EndAsync when the
                /// deal fails, and 1 when it closes. Every exit after the first check commits the
                /// transaction opened here.
                /// </summary>
                public async Task<int> AskAsync(Guid dealId, DateTime now, CancellationToken ct)
                    {
                        await using var db = await _saves.CreateDbContextAsync(ct);
                        await using var tx = await db.Database.BeginTransactionAsync(ct);
                        var deal = await db.OperatorDeals.FirstOrDefaultAsync(d => d.Id == dealId, ct);
                        // Only deals still in talks whose closing time is not after now are
                        // settled. A missing deal, or one that closes later, returns 0 without
                        // writing anything.
                        if (deal is null || deal.Status != OperatorDealStatus.UnderOffer || deal.ClosesUtc > now)
                            return 0;
                        var company = await db.Companies.SingleAsync(ct);
                        var op = await db.Operators.Include(o => o.Fleet).FirstOrDefaultAsync(o => o.Id == deal.OperatorId, ct);
                        decimal price = deal.PriceUsd ?? 0m, deposit = deal.DepositUsd ?? 0m;
                        // The seller counts as gone when it no longer exists, was already bought,
                        // or has folded. A folded seller still completes a deal of Estate kind. The
                        // deposit comes back as a positive ledger entry before the deal is failed.
                        if (op is null || op.AcquiredByCompanyId is not null || (op.FoldedUtc is not null && deal.Kind != OperatorDealKind.Estate))
                        {
                            if (deposit > 0m)
                                Book(db, company.Id, now, LedgerCategory.Acquisition, deposit, $"Deposit back: {deal.OperatorName} closed before its sale");
                            var due = await EndAsync(db, company, deal, OperatorDealStatus.Failed,
                                $"{deal.OperatorName} closed before its sale: your {Usd(deposit)} deposit is back.", now, ct, "answer");
                            await tx.CommitAsync(ct);
                            return due;
                        }
                        // An empty or missing BookJson leaves book null, so lease principals below
                        // fall back to 0.
                        var book = deal.BookJson is { Length: > 0 } json ? JsonSerializer.Deserialize<AcquisitionBook>(json) : null;
                        // For Estate deals, lotOf holds the registrations listed in the book (an
                        // empty set with no book), so only those aircraft are paid for. Other
                        // kinds pay for the book's owned aircraft, as the deal view finances
                        // them, and the seller's aircraft with a monthly charge come over, as
                        // lease takeovers.
                        var estate = deal.Kind == OperatorDealKind.Estate;
                        var lotOf = book?.Fleet.Where(b => estate || !b.Leased).Select(b => b.Registration).ToHashSet() ?? new HashSet<string>();
                        var workCraft = op.Fleet.Where(a => lotOf.Contains(a.Registration))
                            .OrderBy(a => a.Registration).ToList();
                        var rentedCraft = !estate
                            ? op.Fleet.Where(a => a.MonthlyCharge > 0m).OrderBy(a => a.Registration).ToList()
                            : new List<OperatorAircraft>();
                        // shares lines up index by index with workCraft, which is why both follow
                        // registration order before cashOf pairs them. The shares split the price
                        // using each aircraft's value in the book and the deal's work amount.
                        var weights = workCraft.Select(a => book!.Fleet.First(b => b.Registration == a.Registration).Value).ToList();
                        var shares = weights.Count == 0 ? Array.Empty<decimal>() : Acquisitions.Shares(weights, price, deal.WorkUsd).FleetShares;
                        var cashOf = workCraft.Select((a, i) => (a.Id, shares[i])).ToDictionary(x => x.Id, x => x.Item2);
                        decimal assetSum = cashOf.Values.Sum();
                        // Whatever the aircraft shares do not cover is the price of the business
                        // itself. For example, a price of 1,000,000 with shares summing to 800,000
                        // leaves 200,000, booked below as one debit, while each share is booked
                        // with its own aircraft.
                        decimal remainder = price - assetSum;
                        // A loan default blocks financing for DefaultBanMonths after it, or for 12
                        // months when no credit rules are set. A default 13 months back, under the
                        // 12-month fallback, no longer blocks it.
                        bool defaulted = company.LoanDefaultUtc is { } d0 && d0.AddMonths(_finance?.DefaultBanMonths ?? 12) > now;
                        bool hasLoan = deal.Financed && !defaulted;
                        decimal due2 = Acquisitions.CashDue(price, deposit, assetSum, hasLoan, _fleetOptions.LoanDownPaymentPercent);
                        decimal cash = await LedgerQueries.CashAsync(db, ct);
                        // When cash falls short, the deal fails and the deposit goes to the
                        // seller's cash instead of back to the company.
                        if (cash < due2)
                        {
                            op.Cash += deposit;
                            var due = await EndAsync(db, company, deal, OperatorDealStatus.Failed,
                                $"The closing for {op.Name} failed: {Usd(due2)} was due and you held {Usd(cash)}. The {Usd(deposit)} deposit is the seller's.", now, ct, "answer");
                            await tx.CommitAsync(ct);
                            _logger.LogInformation("{Company}'s closing for {Operator} failed: {Due} due, {Cash} held", company.Name, op.Name, due2, cash);
                            return due;
                        }
                        // The deposit is credited here because the remainder and every aircraft
                        // share are debited in full below. The net outflow is therefore the price
                        // less the deposit, offset by any loan credits.
                        if (deposit > 0m)
                            Book(db, company.Id, now, LedgerCategory.Acquisition, deposit, $"Deposit on {op.Name} applied to its price");
                        if (remainder != 0m)
                            Book(db, company.Id, now, LedgerCategory.Acquisition, -remainder, $"Bought {op.Name}: its work, clients and name");
                        // Aircraft types are matched by JetCardName against the seller's type
                        // names. An aircraft whose type has no match is skipped in the loop and
                        // stays in the seller's fleet.
                        var names = op.Fleet.Select(a => a.TypeName).Distinct().ToList();
                        var typeOf = await db.AircraftTypes.AsNoTracking()
                            .Where(t => names.Contains(t.JetCardName))
                            .ToDictionaryAsync(t => t.JetCardName, ct);
                        // Aircraft busy with seller work, or held by a subcharter, cannot be
                        // handed over at once.
                        var busy = await FleetQueries.BusyOperatorAircraftAsync(db, ct);
                        busy.UnionWith(await SubcharterService.HeldAircraftAsync(db, now, ct));
                        var seats = new List<AcquiredSeat>();
                        int joined = 0, awaiting = 0;
                        foreach (var craft in workCraft.Concat(rentedCraft))
                        {
                            if (!typeOf.TryGetValue(craft.TypeName, out var type))
                                continue;
                            bool rented = craft.MonthlyCharge > 0m;
                            decimal? paidUsd = rented ? null : cashOf[craft.Id];
                            // An aircraft the company already rents from the seller is reused
                            // through TakeBackRentalAsync instead of being created twice.
                            // Otherwise, one rented to another company or marked busy joins later.
                            var home = craft.RentedByCompanyId == company.Id ? await TakeBackRentalAsync(db, company, craft, now, ct) : null;
                            bool joinsLater = home is null && (craft.RentedByCompanyId is not null || busy.Contains(craft.Id));
                            // New aircraft take the seller's location, or its home airport when
                            // that is blank, with hours rounded to one decimal. Cycles are
                            // estimated at one per 1.6 hours, so 3,200 hours gives 2,000 cycles.
                            var ac = home ?? new Aircraft
                            {
                                CompanyId = company.Id,
                                AircraftTypeId = type.Id,
                                Registration = craft.Registration,
                                LocationIcao = craft.LocationIcao.Length > 0 ? craft.LocationIcao : op.HomeIcao,
                                YearBuilt = craft.YearBuilt,
                                AirframeHours = Math.Round(craft.AirframeHours, 1),
                                Cycles = (int)(craft.AirframeHours / 1.6),
                                ConditionPercent = _fleetOptions.RentalAircraftCondition,
                            };
                            ac.Tenure = rented ? AircraftTenure.Rented : AircraftTenure.Owned;
                            ac.PaidUsd = paidUsd;
                            // A late joiner gets a delivery date LateJoinHoldDays ahead and keeps
                            // its seller record until then.
                            ac.DeliveryDueUtc = joinsLater ? now.AddDays(_options.LateJoinHoldDays) : null;
                            ac.PaidUtc = paidUsd is null ? null : now;
                            ac.WearCheckedUtc = now;
                            // Only newly created aircraft get a maintenance history and are added,
                            // since a taken-back rental already exists.
                            if (home is null)
                            {
                                _fleetService?.SetMaintenanceHistory(ac, true, now);
                                db.Aircraft.Add(ac);
                            }
                            string made = $"{type.DisplayName} {craft.Registration}";
                            // Leased aircraft carry no purchase price. The lease moves over as a
                            // zero-rate Lease loan at the seller's monthly charge, running
                            // LeaseTakeoverYears. Its principal comes from the book's value for
                            // that registration, or 0.
                            if (rented)
                                db.Loans.Add(new Loan
                                {
                                    CompanyId = company.Id,
                                    Kind = LoanKind.Lease,
                                    Status = LoanStatus.Active,
                                    AircraftId = ac.Id,
                                    Principal = book?.Fleet.FirstOrDefault(b => b.Registration == craft.Registration)?.Value ?? 0m,
                                    AnnualRatePercent = 0m,
                                    TermMonths = _options.LeaseTakeoverYears * 12,
                                    MonthlyPayment = craft.MonthlyCharge,
                                    Deposit = 0m,
                                    ConditionAtStart = ac.ConditionPercent,
                                    StartedUtc = now,
                                    NextDueUtc = now.AddMonths(1),
                                });
                            else
                            {
                                // The aircraft's share is debited. When the deal is financed, the
                                // loan from Acquisitions.Loans is credited back, so the net cost
                                // is the share less the loan.
                                Book(db, company.Id, now, LedgerCategory.AircraftPurchase, -paidUsd!.Value, $"Bought {made} with {op.Name}");
                                if (hasLoan)
                                {
                                    decimal loan = Acquisitions.Loans(paidUsd!.Value, _fleetOptions.LoanDownPaymentPercent);
                                    if (loan > 0m)
                                    {
                                        // The rate comes from fleetCare when it is set, otherwise
                                        // the base interest. The same term feeds both TermMonths
                                        // and the payment calculation.
                                        decimal rate = _fleetService?.LoanRate(company) ?? _fleetOptions.LoanBaseInterestPercent;
                                        db.Loans.Add(new Loan
                                        {
                                            CompanyId = company.Id,
                                            Kind = LoanKind.Aircraft,
                                            Status = LoanStatus.Active,
                                            AircraftId = ac.Id,
                                            Principal = loan,
                                            Balance = loan,
                                            AnnualRatePercent = rate,
                                            TermMonths = _fleetOptions.LoanTermYears * 12,
                                            MonthlyPayment = LoanMath.MonthlyPayment(loan, rate, _fleetOptions.LoanTermYears * 12),
                                            StartedUtc = now,
                                            NextDueUtc = now.AddMonths(1),
                                        });
                                        Book(db, company.Id, now, LedgerCategory.LoanProceeds, loan, $"Aircraft loan for {made}: {_fleetOptions.LoanTermYears} years at {rate:0.##}%");
                                    }
                                }
                            }

                            // Each aircraft, late joiners included, adds seats at its location for
                            // the captains and first officers its type needs. These seats drive
                            // the pilot hiring below.
                            var need = Acquisitions.CrewFor(type, _economy.CostsFor(type.JetCardName));
                            for (int i = 0; i < need.Captains; i++)
                                seats.Add(new(ac.LocationIcao, type, CrewRole.Captain));
                            for (int i = 0; i < need.FirstOfficers; i++)
                                seats.Add(new(ac.LocationIcao, type, CrewRole.FirstOfficer));
                            // Aircraft that join now leave the seller's fleet list and table. Late
                            // joiners remain there, which is why fleetIds below gathers them
                            // separately.
                            if (joinsLater)
                                awaiting++;
                            else
                            {
                                op.Fleet.Remove(craft);
                                db.OperatorAircraft.Remove(craft);
                                joined++;
                            }
                        }

                        // Sets a first finance check time only when none exists; an existing one
                        // is kept.
                        if (company.FinanceCheckedUtc is null)
                            company.FinanceCheckedUtc = now;
                        // With no crew hiring service, no pilots come over and the leaving rolls
                        // do nothing.
                        var crews = _crewService is null
                            ? new List<CrewMember>()
                            : await _crewService.AcquiredCrewAsync(db, company, op.RegionId, op.HomeIcao, op.Id, seats, now, ct);
                        // Each pilot has a LeavingPercent chance to give notice, leaving after
                        // NoticeDays plus up to NoticeWithinDays more. With 14 and 30, that is
                        // between 14 and 44 days.
                        foreach (var m in crews)
                            if (_rolls.Percent() < _options.Crew.LeavingPercent)
                                m.LeavesUtc = now.AddDays(_rolls.Random.NextDouble() * _options.Crew.NoticeWithinDays + _options.Crew.NoticeDays);
                        // Every regular loses its tie to the seller, whether it comes over or not.
                        var regulars = await db.Clients.Where(c => c.UsualOperatorId == op.Id).ToListAsync(ct);
                        var regularIds = regulars.Select(c => c.Id).ToList();
                        var held = await db.ClientRelations
                            .Where(r => r.CompanyId == company.Id && regularIds.Contains(r.ClientId))
                            .ToDictionaryAsync(r => r.ClientId, ct);
                        int came = 0, looking = 0;
                        foreach (var client in regulars)
                        {
                            client.UsualOperatorId = null;
                            var had = held.GetValueOrDefault(client.Id);
                            // A dormant existing relation always sends the client looking;
                            // otherwise a roll against LookingPercent decides. The looking period
                            // is RegularsLookingDays scaled by the client's Allegiance style
                            // effect.
                            if (had is { IsDormant: true } || _rolls.Percent() < _options.Clients.LookingPercent)
                            {
                                client.LookingUntilUtc = now.AddDays(_books.RegularsLookingDays
                                    * ClientStyles.Effect(client, "Allegiance", "Looking", _styles, at: now));
                                looking++;
                                continue;
                            }
                            // A new relation starts from the inherited loyalty for no prior value.
                            // An existing relation has its loyalty passed through the same rule.
                            if (had is null)
                            {
                                had = new ClientRelation
                                {
                                    ClientId = client.Id,
                                    CompanyId = company.Id,
                                    Loyalty = Acquisitions.InheritedLoyalty(null, _options),
                                };
                                db.ClientRelations.Add(had);
                            }
                            else
                                had.Loyalty = Acquisitions.InheritedLoyalty(had.Loyalty, _options);
                            // Clients that come over get a first-call window, a record of which
                            // operator brought them, and a history line.
                            had.FirstCallUntilUtc = now.AddDays(_options.Clients.FirstCallDays);
                            had.CameWithOperatorId = op.Id;
                            db.ClientHistories.Add(new ClientHistory
                            {
                                ClientId = client.Id,
                                CompanyId = company.Id,
                                Kind = ClientHistoryKind.CameWith,
                                AtUtc = now,
                                Line = $"Came with {op.Name}",
                            });
                            came++;
                        }

                        // The number of contract offers opened on the seller's contracts is used
                        // only in the closing message.
                        int offers = _contractService is null ? 0 : await _contractService.ReorganiseSeasonsAsync(op.Id, op.Name, company.Id, now, db, ct);
                        // fleetIds joins what remains in the seller's fleet with all transferred
                        // aircraft, because joined aircraft were already removed from op.Fleet.
                        // Scheduled freelance trips with no company, on the seller or those
                        // aircraft, are deleted.
                        var fleetIds = op.Fleet.Select(a => a.Id)
                            .Concat(workCraft.Select(a => a.Id)).Concat(rentedCraft.Select(a => a.Id)).Distinct().ToList();
                        var flying = db.Trips.Where(t => t.IsFreelance && t.Status == TripStatus.Booked && t.CompanyId == null
                                && (t.OperatorId == op.Id || (t.OperatorAircraftId != null && fleetIds.Contains(t.OperatorAircraftId.Value))));
                        db.Trips.RemoveRange(await flying.ToListAsync(ct));
                        // These bulk updates run against the database at once rather than at the
                        // save, but they fall inside the open transaction, so they are undone if
                        // it never commits. Only the seller's non-player bids not yet deleted are
                        // soft-deleted.
                        await db.TenderBids
                            .Where(b => b.IsPlayer == false && b.OperatorId == op.Id && b.DeletedUtc == null)
                            .ExecuteUpdateAsync(b => b.SetProperty(t => t.DeletedUtc, now), ct);
                        await db.ContractBids
                            .Where(b => b.IsPlayer == false && b.OperatorId == op.Id && b.DeletedUtc == null)
                            .ExecuteUpdateAsync(b => b.SetProperty(x => x.DeletedUtc, now), ct);
                        // The Company filter is ignored so that undercut plays from every company
                        // against this seller are withdrawn, not only the current company's.
                        var plays = await db.UndercutPlays.IgnoreQueryFilters(["Company"])
                            .Where(p => p.OperatorId == op.Id && p.Status == UndercutStatus.Open)
                            .ToListAsync(ct);
                        foreach (var p in plays)
                        {
                            p.Status = UndercutStatus.Walked;
                            p.ResolvedUtc = now;
                        }

                        // Rival offers still being watched are likewise withdrawn across all
                        // companies.
                        var sent = await db.RivalOffers.IgnoreQueryFilters(["Company"])
                            .Where(o => o.OperatorId == op.Id && o.Status == RivalOfferStatus.Open)
                            .ToListAsync(ct);
                        foreach (var o in sent)
                        {
                            o.Status = RivalOfferStatus.Lapsed;
                            o.AnsweredUtc = now;
                        }
                        // The FBO's earliest unsold owner is warned that the tenant has left. The
                        // key includes the day, so there is one warning per seller, FBO and day.
                        if (op.BaseFboId is { } baseId)
                        {
                            var holder = await db.OwnedFbos.IgnoreQueryFilters(["Company"]).AsNoTracking()
                                .Where(x => x.FboId == baseId && x.SoldUtc == null)
                                .OrderBy(x => x.AcquiredUtc)
                                .Select(x => x.CompanyId)
                                .FirstOrDefaultAsync(ct);
                            if (holder is { } heldBy)
                                await _newswire.PostAsync(db, NewsPost.Company(heldBy, "fbo.tenant.left",
                                    $"{op.Name} has been bought: it no longer bases at your FBO at {op.HomeIcao}",
                                    $"fbo.tenant.left:{op.Id:N}:{baseId}:{now:yyyyMMdd}") with { Tone = "Warn" }, ct);
                        }

                        // The seller is marked both acquired and folded, and the seller-gone check
                        // at the top treats it as gone for any later deal.
                        op.BaseFboId = null;
                        op.BaseGallonsPerDay = 0;
                        op.AcquiredByCompanyId = company.Id;
                        op.AcquiredUtc = now;
                        op.FoldedUtc = now;
                        deal.Status = OperatorDealStatus.Closed;
                        deal.ClosedUtc = now;
                        deal.EndedUtc = now;
                        // The note counts late joiners separately from the aircraft that joined
                        // now.
                        deal.Note = $"Bought for {Usd(price)}: {joined} aircraft joined, {awaiting} to join when free; {crews.Count} pilots; {came} regulars came, {looking} looking elsewhere.";
                        // The contract sentence appears only when offers were opened, with
                        // singular or plural wording.
                        await Tell(db, company, "closed", deal,
                            $"You bought {op.Name} for {Usd(price)}. {NewsText.Number(joined + awaiting)} aircraft are yours{(awaiting > 0 ? $" ({awaiting} join once their work is done)" : "")}, " +
                            $"with {crews.Count} pilots and {came} of its regulars." +
                            (offers <= 0 ? "" : $" Its {NewsText.Number(offers)} contract{(offers == 1 ? "" : "s")} in force {(offers == 1 ? "is" : "are")} yours for 48 hours (Charter board, Contracts)."), "Good");
                        // A company with hidden rankings appears only as "A company" in the
                        // regional news.
                        string boughtBy = company.RankingsHidden ? "A company" : company.Name;
                        await _newswire.PostAsync(db, NewsPost.Region(op.RegionId, "operator.acquired",
                            $"{boughtBy} buys {op.Name} and its {NewsText.Number(joined + awaiting)} aircraft at {op.HomeIcao}",
                            $"operator.acquired:{op.Id:N}") with { Weight = 60, Tone = "Info", OperatorId = op.Id }, ct);
                        // All tracked changes, including ledger entries, aircraft, loans, crews
                        // and relations, are written here and committed together.
                        await SaveAndToastAsync(db, ct);
                        await tx.CommitAsync(ct);
                        _logger.LogInformation("{Company} bought {Operator} for {Price}: {Joined} aircraft joined, {Later} later, {Crews} pilots, {Came} regulars, {Looking} looking",
                            company.Name, op.Name, price, joined, awaiting, crews.Count, came, looking);
                        return 1;
                    }
}
