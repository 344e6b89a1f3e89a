/*
 * Keeps a company's bank books. It quotes and opens cash loans, takes early repayments, and builds
 * the cash, windowed income, credit and balance sheet from the ledger totals. Each method opens
 * its own context from the factory. StateAsync and RepayAsync first run CatchUpAsync, which walks
 * time from the last finance check to now, accruing overdraft interest at the running cash,
 * billing it at each month start and handing each due loan to Pay. Pay can pass a loan on to
 * CallLoan or EndLeaseTerm, and any call or lease end held up by a busy aircraft is tried again at
 * the end of every catch-up.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Finance;
using BelveRo.Core.Fleet;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

public sealed partial class FinanceService : IFinanceService
{
    /// <summary>
    /// The factory every method opens its own short-lived SaveDbContext from; no context is kept
    /// between calls.
    /// </summary>
    private IDbContextFactory<SaveDbContext> kha;
    /// <summary>
    /// Finance settings handed to LoanMath for rates, credit, overdraft interest and late fees;
    /// also holds the income window and the missed-payment count that calls a loan.
    /// </summary>
    private FinanceOptions khb;
    private TimeProvider khc;
    private ILogger<FinanceService> khd;
    /// <summary>
    /// These option sets may be null. Each feature that needs one checks for it: without fleet
    /// options the sheet counts no fitted cabins and a called aircraft loan books no repossession
    /// sale, and without squawk settings open squawks are not billed.
    /// </summary>
    private FleetOptions? khe;
    private EconomyOptions? khf;
    private ReputationOptions? khg;
    private CabinOptions? khh;
    private MaintenanceOptions? khi;
    /// <summary>
    /// Taken by TakeLoanAsync, RepayAsync and CatchUpAsync before they touch the books.
    /// </summary>
    private readonly GameLock _game;
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Added to the refusal messages when a requested amount is over the credit available and
    /// StartingCreditWithheldAsync reports a positive amount.
    /// </summary>
    internal const string StartingCreditWithheldLine = "The bank's starting credit stays with your closed company, whose loan is unpaid. This company's credit grows with the trips it delivers and what it earns.";

    public FinanceService(IDbContextFactory<SaveDbContext> saveFactory, FinanceOptions options, TimeProvider time, ILogger<FinanceService> logger, FleetOptions? fleet = null, EconomyOptions? economy = null, ReputationOptions? reputation = null, GameLock? game = null, CabinOptions? cabin = null, MaintenanceOptions? maintenance = null)
    {
        kha = saveFactory;
        khb = options;
        khc = time;
        khd = logger;
        khe = fleet;
        khf = economy;
        khg = reputation;
        khh = cabin;
        khi = maintenance;
        // A private lock when none is injected.
        _game = game ?? new GameLock();
        // One catch-up of the books at a time.
        _gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Read fresh on every access, so methods copy it into a local to keep one instant across a
    /// whole pass.
    /// </summary>
    private DateTime Now => khc.GetUtcNow().UtcDateTime;

    // ---- Reading the loan, without opening one ---------------------------

    public LoanQuote Quote(decimal amount, int termYears, decimal rateAdjust = 0m)
    {
        // The reputation adjustment can lower the rate, but never below zero: a base of 6% with an
        // adjustment of -7 quotes 0%.
        var rate = Math.Max(0m, LoanMath.RatePercent(termYears, khb) + rateAdjust);
        var payment = LoanMath.MonthlyPayment(amount, rate, termYears * 12);
        // Total interest is every payment added up less the amount borrowed. For example, 60
        // payments of 1,933 on 100,000 give 115,980 - 100,000 = 15,980.
        return new LoanQuote(amount, termYears, rate, payment, Math.Max(0m, payment * termYears * 12 - amount));
    }

    /// <summary>
    /// Runs synchronously; the token is not used.
    /// </summary>
    public Task<LoanQuote> QuoteAsync(decimal amount, int termYears, decimal rateAdjust = 0m, CancellationToken ct = default)
        => Task.FromResult(Quote(amount, termYears, rateAdjust));

    /// <summary>
    /// Read-only view of the finances; its only write is the catch-up it runs first.
    /// </summary>
    public async Task<FinanceState> StateAsync(CancellationToken ct = default)
    {
        // Catch the loan schedule up before reading.
        await CatchUpAsync(ct);
        await using var db = await kha.CreateDbContextAsync(ct);
        var now = Now;
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        // Window totals count only lines strictly after IncomeWindowDays ago, while the first
        // dictionary spans the whole ledger.
        var (byCategory, window) = await CategorySumsAsync(db, now.AddDays(-khb.IncomeWindowDays), ct);

        // Cash is the whole ledger; income is the window's lines less the financing ones.
        var cash = byCategory.Values.Sum();
        // Leaving the financing lines out of income keeps a new loan's receipt from raising the
        // income that CreditLimit and CreditAvailable are computed from.
        var income = window.Where(c => !LoanMath.IsFinancing(c.Key)).Sum(c => c.Value);

        // Ordered by status, then by start time, so the list comes back in a stable order.
        var loans = (await db.Loans.AsNoTracking().ToListAsync(ct))
            .OrderBy(l => l.Status).ThenBy(l => l.StartedUtc).ToList();

        var owed = loans.Where(l => l.Status == LoanStatus.Active).Sum(l => l.Balance);
        var sheet = await SheetOfAsync(db, company, byCategory, owed, now, ct);
        var delivered = await DeliveredTripsAsync(db, ct);
        var withheld = await StartingCreditWithheldAsync(db, khb, ct);
        // Only active cash and training loans, card balances and the withheld starting credit are
        // subtracted here; aircraft, lease and lease-to-buy loans are not.
        var credit = LoanMath.CreditAvailable(
            income, CashLoansOwed(loans) + sheet.CardBalances + withheld, cash, company.LoanDefaultUtc, now, khb, delivered);
        // The limit reported is the gross limit less the withheld part, while the credit field
        // also nets what is owed and depends on the cash and any default.
        return new FinanceState(
            cash,
            income,
            LoanMath.CreditLimit(income, khb, delivered) - withheld,
            credit,
            company.LoanDefaultUtc,
            loans,
            sheet,
            RateAdjust(company),
            delivered);
    }

    /// <summary>
    /// Passing now as the window start leaves the window totals empty unless a line is dated in the
    /// future; only the whole-ledger totals are used. No catch-up runs here, so the sheet reflects
    /// the books as they were last booked.
    /// </summary>
    internal async Task<BalanceSheet> SheetAsync(CancellationToken ct = default)
    {
        await using var db = await kha.CreateDbContextAsync(ct);
        var now = Now;
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var byCategory = (await CategorySumsAsync(db, now, ct)).Totals;
        var loansOwed = await db.Loans.AsNoTracking()
            .Where(l => l.Status == LoanStatus.Active)
            .Select(l => l.Balance).ToListAsync(ct);
        return await SheetOfAsync(db, company, byCategory, loansOwed.Sum(), now, ct);
    }

    /// <summary>The sheet over a per-category totals table already read: the cash it holds,
    /// what the company owns (the owned and lent-out aircraft, plus the fitted cabins), and
    /// what it owes.</summary>
    private async Task<BalanceSheet> SheetOfAsync(SaveDbContext db, Company company, Dictionary<LedgerCategory, decimal> byCategory,
        decimal owed, DateTime now, CancellationToken ct)
    {
        // Cash is every category total added together, the same sum StateAsync uses.
        var cash = byCategory.Values.Sum();
        // Only owned aircraft (lent out or not) count as assets; leased tails belong to the lessor.
        var aircraft = await db.Aircraft.AsNoTracking().Include(a => a.Type)
            .Where(a => a.Tenure == AircraftTenure.Owned)
            .ToListAsync(ct);
        // Fitted values are keyed by aircraft id; an aircraft with no entry adds nothing through
        // GetValueOrDefault.
        var fitted = khe is null ? new Dictionary<Guid, decimal>() : await FleetQueries.FittedValuesAsync(db, now, khh, khe, ct);
        var owned = aircraft.Sum(a => ValueOf(a) + fitted.GetValueOrDefault(a.Id));
        // The overdraft is negative cash shown as a positive amount: cash of -2,500 gives 2,500,
        // and any positive cash gives 0. The interest accrued so far is shown rounded to cents.
        return new BalanceSheet(cash, owned, owed, Math.Max(0m, -cash), Math.Round(company.OverdraftInterestAccrued, 2, MidpointRounding.AwayFromZero),
            BalanceSheet.DepositsHeld(byCategory.Select(c => (c.Key, c.Value))),
            BalanceSheet.CardBalancesHeld(byCategory.Select(c => (c.Key, c.Value))));
    }

    // ---- Cash and credit on the live ledger --------------------------------

    /// <summary>Cash and the credit available on it, read on live totals: the trip bill's
    /// "do you have the money?" check.</summary>
    internal static async Task<(decimal Cash, decimal Credit)> CashAndCreditAsync(SaveDbContext db, FinanceOptions options, DateTime now, CancellationToken ct)
    {
        // Works on the caller's context and runs no catch-up, so it sees whatever that context
        // reads right now.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var (byCategory, window) = await CategorySumsAsync(db, now.AddDays(-options.IncomeWindowDays), ct);
        var cash = byCategory.Values.Sum();
        var income = window.Where(c => !LoanMath.IsFinancing(c.Key)).Sum(c => c.Value);
        // The cash and training loans and what the card holds come off the credit.
        var owedNow = CashLoansOwed(await db.Loans.AsNoTracking()
            .Where(l => l.Status == LoanStatus.Active && (l.Kind == LoanKind.Cash || l.Kind == LoanKind.Training))
            .ToListAsync(ct)) + BalanceSheet.CardBalancesHeld(byCategory.Select(c => (c.Key, c.Value)));
        // The withheld part of the starting credit isn't money available either.
        owedNow += await StartingCreditWithheldAsync(db, options, ct);
        // The same credit rule StateAsync uses, but here only cash and training loans are loaded
        // from the database.
        return (cash, LoanMath.CreditAvailable(income, owedNow, cash, company.LoanDefaultUtc, now, options, await DeliveredTripsAsync(db, ct)));
    }

    /// <summary>One company's cash, read past the company filter.</summary>
    private static async Task<decimal> CashOfAsync(SaveDbContext db, Guid companyId, CancellationToken ct)
    {
        // The named "Company" filter is skipped so a company other than the current one can be
        // read by its id.
        var entries = db.LedgerEntries.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(e => e.CompanyId == companyId);
        // On Postgres the sum runs on the server; elsewhere the amounts are pulled and added in
        // memory, as CategorySumsAsync does.
        return DatabaseProvider.IsPostgres(db.Database)
            ? await entries.SumAsync(e => e.Amount, ct)
            : (await entries.Select(e => e.Amount).ToListAsync(ct)).Sum();
    }

    /// <summary>
    /// Uses its own context; TakeLoanAsync calls it only once a loan has already been turned down.
    /// </summary>
    private async Task<bool> WithheldAsync(CancellationToken ct)
    {
        await using var db = await kha.CreateDbContextAsync(ct);
        return await StartingCreditWithheldAsync(db, khb, ct) > 0m;
    }

    /// <summary>
    /// Totals by category over the whole ledger, and over the part of it after
    /// <paramref name="sinceUtc"/>. Postgres sums on the server; elsewhere the rows are
    /// added up here, since SQLite's decimal SUM comes back as a double.
    /// </summary>
    internal static async Task<(Dictionary<LedgerCategory, decimal> Totals, Dictionary<LedgerCategory, decimal> WindowTotals)> CategorySumsAsync(SaveDbContext db, DateTime sinceUtc, CancellationToken ct)
    {
        // Postgres runs two grouped queries, one for the whole ledger and one for the window.
        if (DatabaseProvider.IsPostgres(db.Database))
        {
            var rows = await db.LedgerEntries.AsNoTracking()
                .GroupBy(e => e.Category)
                .Select(g => new { g.Key, Sum = g.Sum(e => e.Amount) })
                .ToDictionaryAsync(x => x.Key, x => x.Sum, ct);
            // Lines dated exactly at sinceUtc fall outside the window, matching the in-memory
            // path's strict comparison.
            var window = await db.LedgerEntries.AsNoTracking()
                .Where(e => e.OccurredUtc > sinceUtc)
                .GroupBy(e => e.Category)
                .Select(g => new { g.Key, Sum = g.Sum(e => e.Amount) })
                .ToDictionaryAsync(x => x.Key, x => x.Sum, ct);
            return (rows, window);
        }
        // Every ledger row's category, amount and time is read once, and both dictionaries are
        // built from that one list.
        var entries = await db.LedgerEntries.AsNoTracking()
            .Select(e => new { e.Category, e.Amount, e.OccurredUtc })
            .ToListAsync(ct);
        var byCategory = entries
            .GroupBy(e => e.Category)
            .ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));
        // A category with no lines in the window has no key at all rather than a zero value.
        var windowByCategory = entries
            .Where(e => e.OccurredUtc > sinceUtc)
            .GroupBy(e => e.Category)
            .ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));
        return (byCategory, windowByCategory);
    }

    /// <summary>Cash as of a moment: summed on the server on Postgres, in memory
    /// elsewhere.</summary>
    private static async Task<decimal> CashAtAsync(SaveDbContext db, DateTime atUtc, CancellationToken ct)
        => DatabaseProvider.IsPostgres(db.Database)
            ? await db.LedgerEntries.Where(e => e.OccurredUtc <= atUtc).SumAsync(e => e.Amount, ct)
            : (await db.LedgerEntries.AsNoTracking().Where(e => e.OccurredUtc <= atUtc)
                .Select(e => e.Amount).ToListAsync(ct)).Sum();

    /// <summary>The unpaid balances that come off the credit: active cash and training
    /// loans.</summary>
    private static decimal CashLoansOwed(IEnumerable<Loan> loans)
        => loans.Where(l => l.Status == LoanStatus.Active
                          && (l.Kind == LoanKind.Cash || l.Kind == LoanKind.Training))
                .Sum(l => l.Balance);

    /// <summary>Settled trips that were delivered, on time or late.</summary>
    internal static Task<int> DeliveredTripsAsync(SaveDbContext db, CancellationToken ct)
        => db.Trips.AsNoTracking()
            .CountAsync(t => t.SettledUtc != null
                          && (t.Outcome == TripOutcome.Delivered || t.Outcome == TripOutcome.DeliveredLate), ct);

    /// <summary>
    /// The starting credit a closed company of this save keeps while a cash or training loan of
    /// it stands unpaid (active or defaulted): all of it then, else nothing.
    /// </summary>
    private static async Task<decimal> StartingCreditWithheldAsync(SaveDbContext db, FinanceOptions options, CancellationToken ct)
    {
        var closed = db.Companies.IgnoreQueryFilters().Where(c => c.DeletedUtc != null).Select(c => c.Id);
        var unpaid = await db.Loans.IgnoreQueryFilters().AnyAsync(l => closed.Contains(l.CompanyId)
            && (l.Status == LoanStatus.Active || l.Status == LoanStatus.Defaulted)
            && (l.Kind == LoanKind.Cash || l.Kind == LoanKind.Training), ct);
        return unpaid ? options.StartingCreditUsd : 0m;
    }

    /// <summary>The loan rate's reputation adjustment, read off the cached average.</summary>
    internal decimal RateAdjust(Company company)
        => khg is not null ? ReputationRules.LoanRateAdjust(company.AverageReputation, khg) : 0m;

    /// <summary>
    /// An aircraft without a loaded type is worth 0. With both fleet and economy options the fleet
    /// valuation is used; otherwise the jet card price in millions is scaled, so 2.5 becomes
    /// 2,500,000, and a missing price gives 0.
    /// </summary>
    private decimal ValueOf(Aircraft a)
        => a.Type is null ? 0m
            : khe is not null && khf is not null
                ? FleetService.ValueOf(a.Type, a.YearBuilt, a.AirframeHours, a.ConditionPercent, khf, khe, Now, FleetService.JoinedUtc(a))
                : (a.Type.JetCardPriceMillionsUsd ?? 0m) * 1_000_000m;

    /// <summary>The fitted cabin's current worth, counted on the aircraft's sheet.</summary>
    private decimal FittedValue(SaveDbContext db, Aircraft a, DateTime when)
        => khh is not null && khe is not null
            ? db.AircraftOptions.AsNoTracking().Where(o => o.AircraftId == a.Id).AsEnumerable()
                .Sum(o => CabinRules.FittedValue(o.PricePaid, (when - o.InstalledUtc).TotalDays / 365.25, khh, khe))
            : 0m;

    // ---- Taking and repaying -------------------------------------------

    public async Task<IReadOnlyList<string>> TakeLoanAsync(decimal amount, int termYears, CancellationToken ct = default)
    {
        // The lock is held from the credit check through the save, so no other write can change
        // cash or credit between the two.
        using var _ = await _game.EnterAsync(ct);

        // Loans are in whole dollars, with midpoints rounded away from zero: 10,000.50 becomes
        // 10,001.
        amount = Math.Round(amount, 0, MidpointRounding.AwayFromZero);

        // StateAsync runs a catch-up first, so the blockers see current cash, credit and any
        // default.
        var before = await StateAsync(ct);
        var blockers = LoanMath.LoanBlockers(amount, termYears, before.CreditAvailable, before.Cash, before.DefaultedUtc, Now, khb);
        // A loan turned away for an amount over the credit available names the
        // withheld starting credit when there is one.
        if (blockers.Count > 0 && amount > before.CreditAvailable && await WithheldAsync(ct))
            blockers = [.. blockers,
                StartingCreditWithheldLine];
        // Any blocker refuses the loan; the caller shows the returned lines.
        if (blockers.Count > 0)
            return blockers;

        // The quote uses the same reputation adjustment that was read into the state.
        var quote = Quote(amount, termYears, before.LoanRateAdjust);

        await using var db = await kha.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        var now = Now;
        // The first payment falls one month after the start. As a Cash loan, its balance counts
        // against credit from now on.
        var loan = new Loan
        {
            CompanyId = company.Id,
            Kind = LoanKind.Cash,
            Status = LoanStatus.Active,
            Principal = amount,
            Balance = amount,
            AnnualRatePercent = quote.RatePercent,
            TermMonths = termYears * 12,
            MonthlyPayment = quote.MonthlyPayment,
            StartedUtc = now,
            NextDueUtc = now.AddMonths(1),
        };
        db.Loans.Add(loan);
        // The receipt raises cash at once, but its financing category keeps it out of income.
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = company.Id,
            OccurredUtc = now,
            Category = LedgerCategory.LoanProceeds,
            Amount = amount,
            Description = $"Bank loan: {Usd.Text(amount)} over {termYears} years at {quote.RatePercent:0.##}%",
        });
        // The loan and its receipt are saved together in one SaveChanges.
        await db.SaveChangesAsync(ct);

        khd.LogInformation("Loan taken: {Amount:N0} USD, {Years} y at {Rate}%, {Payment:N2}/month", amount, termYears, quote.RatePercent, quote.MonthlyPayment);
        // An empty list means the loan was granted.
        return [];
    }

    /// <summary>
    /// Early repayment of a cash or training loan. An empty list means success; otherwise the lines
    /// explain the refusal.
    /// </summary>
    public async Task<IReadOnlyList<string>> RepayAsync(Guid loanId, decimal amount, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);

        // Booking any payments already due first means the balance and cash checked below are
        // current.
        await CatchUpAsync(ct);
        await using var db = await kha.CreateDbContextAsync(ct);

        var loan = await db.Loans.SingleOrDefaultAsync(l => l.Id == loanId, ct);
        // An unknown id and a closed loan get the same message.
        if (loan is not { Status: LoanStatus.Active })
            return ["That loan isn't active."];
        // Leases and lease-to-buys end from the Fleet page.
        if (loan.Kind == LoanKind.Lease)
            return ["A lease is ended by returning the aircraft (Fleet page)."];
        if (loan.Kind == LoanKind.LeaseToBuy)
            return ["Buy a lease-to-buy aircraft out from the Fleet page."];

        // The amount is rounded to cents and capped at the balance: offering 5,000 against 3,200
        // repays 3,200. A zero or negative amount is refused.
        amount = Math.Min(Math.Round(amount, 2, MidpointRounding.AwayFromZero), loan.Balance);
        if (amount <= 0m)
            return ["Enter an amount to repay."];

        // A repayment must be covered by positive cash; it cannot draw on an overdraft.
        var cash = await LedgerQueries.CashAsync(db, ct);
        if (cash < amount)
            return [$"You have {Usd.Text(cash)} in cash."];

        // The ledger line below is the only cash movement, booked as negative principal.
        loan.Balance -= amount;
        var now = Now;
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = loan.CompanyId,
            OccurredUtc = now,
            Category = LedgerCategory.LoanPrincipal,
            Amount = -amount,
            Description = loan.Balance <= 0m ? "Loan repaid in full" : "Early loan repayment",
        });
        // A full repayment closes the loan and pins the balance to exactly zero.
        if (loan.Balance <= 0m)
        {
            loan.Status = LoanStatus.PaidOff;
            loan.ClosedUtc = now;
            loan.Balance = 0m;
        }
        else
        {
            // A partial repayment keeps the remaining months and recomputes the monthly payment on
            // the smaller balance.
            loan.MonthlyPayment = LoanMath.PaymentOver(loan, loan.Balance, loan.RemainingMonths);
        }
        await db.SaveChangesAsync(ct);
        khd.LogInformation("Loan {Id} repaid {Amount:N2} USD early; balance {Balance:N2}", loan.Id, amount, loan.Balance);
        return [];
    }

    // ---- The scheduler: books the ledger up to now ---------------------

    public async Task CatchUpAsync(CancellationToken ct = default)
    {
        // The game lock is taken first and the gate second, and the gate is released in the
        // finally below.
        using var _ = await _game.EnterAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            await using var db = await kha.CreateDbContextAsync(ct);
            // Without a company there is nothing to book.
            var company = await db.Companies.SingleOrDefaultAsync(ct);
            if (company is null) return;
            var now = Now;

            // A company never checked before starts its books here.
            if (company.FinanceCheckedUtc is null)
            {
                // The first check only stamps the time, so nothing is billed for the period before
                // it.
                company.FinanceCheckedUtc = now;
                await db.SaveChangesAsync(ct);
                return;
            }
            var t = company.FinanceCheckedUtc.Value;
            // A clock at or behind the last check books nothing.
            if (t >= now) return;

            // These loans are tracked, so the changes Pay, CallLoan and EndLeaseTerm make are
            // saved at the end of the pass.
            var loans = await db.Loans.Where(l => l.Status == LoanStatus.Active).ToListAsync(ct);
            // The aircraft the active loans and leases lean on.
            var tailIds = loans.Select(l => l.AircraftId).OfType<Guid>().ToList();
            // Only aircraft tied to an active loan or lease are loaded; calls and lease ends
            // remove entries from this dictionary as they go.
            var aircraft = await db.Aircraft.Include(a => a.Type)
                .Where(a => tailIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, ct);
            // Every aircraft currently on a trip.
            var onTrips = await FleetService.AircraftOnTripsAsync(db, ct);

            // The replay starts from cash as of the last check and moves it forward line by line.
            var cash = await CashAtAsync(db, t, ct);

            // The ledger lines booked since the last check, in time order.
            var entries = (await db.LedgerEntries.AsNoTracking().Where(e => e.OccurredUtc > t)
                    .Select(e => new { e.Amount, e.OccurredUtc }).ToListAsync(ct))
                .OrderBy(e => e.OccurredUtc).ToList();
            // nextEntry points at the first existing line not yet added to cash, and booked counts
            // the new lines this pass adds.
            var nextEntry = 0;
            var booked = 0;

            // A tail flying, on a trip or out with a renter can't be taken yet.
            bool Busy(Aircraft? a)
                => a is not null && (a.InFlightSinceUtc.HasValue || onTrips.Contains(a.Id) || a.RentedOutTo != null);

            // Zero amounts are skipped, so a loan with no interest due adds no empty line.
            void Book(LedgerCategory category, decimal amount, string description, DateTime when)
            {
                if (amount == 0m) return;
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = company.Id,
                    OccurredUtc = when,
                    Category = category,
                    Amount = amount,
                    Description = description,
                });
                cash += amount;                // later payments in the same pass see the money
                booked++;
            }

            // Step from one boundary to the next (month start, a loan coming due, a ledger
            // line landing), accruing overdraft interest over each step at the running cash,
            // and billing it on the 1st.
            while (t < now)
            {
                // Uses the current step time's calendar month; the next month start is always one
                // of the boundaries a step can stop at.
                var monthStart = new DateTime(t.Year, t.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                var nextMonth = monthStart.AddMonths(1);
                // Only loans LoanMath reports as having payments due can set a boundary; with
                // none, MaxValue takes no part.
                var nextDueDay = loans.Where(LoanMath.HasPaymentsDue)
                    .Select(l => l.NextDueUtc).DefaultIfEmpty(DateTime.MaxValue).Min();
                var nextEntryDay = nextEntry < entries.Count ? entries[nextEntry].OccurredUtc : DateTime.MaxValue;
                // Steps to the earliest boundary. From 14 March, with a ledger line on 17 March
                // and a loan due on 20 March, the step ends on 17 March.
                var newT = new[] { now, nextMonth, nextDueDay, nextEntryDay }.Min();
                // A due date already in the past would give a negative span; clamping it makes a
                // zero-length step, so interest accrues nothing and the overdue loan is paid
                // below.
                if (newT < t) newT = t;
                // Interest accrues on the cash held before this step's lines land, over the full
                // length of the step.
                company.OverdraftInterestAccrued += LoanMath.OverdraftInterest(cash, newT - t, khb);
                t = newT;
                // Lines at or before the new time are added only after the accrual, so they affect
                // the next step.
                while (nextEntry < entries.Count && entries[nextEntry].OccurredUtc <= t)
                    cash += entries[nextEntry++].Amount;
                // Interest is billed only on landing exactly at a month start, and only from half
                // a cent up; smaller amounts carry over to the next month.
                if (t == nextMonth && company.OverdraftInterestAccrued >= 0.005m)
                {
                    var owed = Math.Round(company.OverdraftInterestAccrued, 2, MidpointRounding.AwayFromZero);
                    // Dated on the 1st but described by the previous month: on 1 April, 12.3449
                    // accrued is booked as 12.34 for March.
                    Book(LedgerCategory.OverdraftInterest, -owed, $"Overdraft interest, {nextMonth.AddDays(-1):MMMM yyyy}", t);
                    company.OverdraftInterestAccrued = 0m;
                }
                // Each loan makes at most one payment per step. A loan several payments behind
                // gets its next due date back in the past, so the following steps have zero length
                // and pay it again. Earlier due dates go first, and at a tie training loans sort
                // last because false orders before true.
                foreach (var l in loans.Where(l => LoanMath.HasPaymentsDue(l) && l.NextDueUtc <= t)
                    .OrderBy(l => l.NextDueUtc).ThenBy(l => l.Kind == LoanKind.Training).ToList())
                    Pay(db, l, aircraft, Book, ref cash, company, Busy, loans);
            }

            // Calls and lease ends that waited for a busy tail. A tail out with a renter is
            // recalled so a later visit can take it.
            foreach (var l in loans.Where(l => l.Status == LoanStatus.Active).ToList())
            {
                // A loan whose aircraft was removed earlier in this pass finds no tail here.
                var tail = Tail(l, aircraft);
                var called = Called(l, cash, loans);
                var leaseOver = l.Kind == LoanKind.Lease && l.RemainingMonths == 0;
                // A busy tail holds both the call and the lease end; a rented-out tail is recalled
                // so that a later catch-up can act.
                if (Busy(tail))
                {
                    if ((called || leaseOver) && tail!.RentedOutTo != null)
                        await RecallAsync(db, tail, now, ct);
                }
                else if (called)
                    CallLoan(db, l, tail, aircraft, Book, company, now, loans);
                else if (leaseOver)
                    EndLeaseTerm(db, l, tail, aircraft, company, now);
            }

            // Stamped even when nothing was booked, so the next pass starts here.
            company.FinanceCheckedUtc = now;
            await db.SaveChangesAsync(ct);
            if (booked > 0)
                khd.LogInformation("Finance catch-up to {Now:u}: {Lines} ledger lines, cash {Cash:N0} USD", now, booked, cash);
        }
        finally
        {
            // Released even when a step throws, so later catch-ups are not blocked.
            _gate.Release();
        }
    }

    /// <summary>
    /// Null when the loan has no aircraft or its aircraft is no longer in the dictionary.
    /// </summary>
    private static Aircraft? Tail(Loan loan, Dictionary<Guid, Aircraft> aircraft)
        => loan.AircraftId is { } id && aircraft.TryGetValue(id, out var a) ? a : null;

    /// <summary>Asks the renter to bring a tail home: the hourly rate comes off, and an
    /// open rental is marked recalled.</summary>
    private static async Task RecallAsync(SaveDbContext db, Aircraft tail, DateTime now, CancellationToken ct)
    {
        // The hourly rate is always cleared. A rental that has an end time is left as it is;
        // otherwise the open rental, read past the company filter, is marked recalled, and an
        // earlier recall time is kept.
        tail.RentOutHourlyRate = null;
        if (tail.RentedOutUntilUtc is not null) return;
        var rental = await db.AircraftRentals.IgnoreQueryFilters(["Company"])
            .SingleOrDefaultAsync(r => r.OwnerAircraftId == tail.Id && r.EndedUtc == null, ct);
        if (rental is not null)
            rental.RecalledUtc ??= now;
    }

    /// <summary>
    /// A monthly loan is called once its misses in a row reach the threshold. A weekly loan also
    /// needs the overdraft to reach that many of all weekly payments: with a threshold of 3 and
    /// weekly payments of 400 and 200, cash must be -1,800 or lower.
    /// </summary>
    private bool Called(Loan loan, decimal cash, IReadOnlyCollection<Loan> loans)
    {
        if (loan.MissedInARow < khb.DefaultAfterMissedPayments) return false;
        if (!loan.IsWeekly) return true;
        // A weekly loan is called only once the cash is short by enough weekly payments.
        var weekly = loans.Where(l => l.IsWeekly && l.Status == LoanStatus.Active).ToList();
        // A weekly training loan is never called while a weekly lease-to-buy is active.
        if (loan.Kind == LoanKind.Training && weekly.Any(l => l.Kind == LoanKind.LeaseToBuy))
            return false;
        return -cash >= khb.DefaultAfterMissedPayments * weekly.Sum(l => l.MonthlyPayment);
    }

    /// <summary>
    /// Books one payment that has come due: interest and principal (or a lease's rent),
    /// and a late fee when the cash can't cover it. Too many misses in a row call the
    /// loan; a lease or lease-to-buy at its last payment ends.
    /// </summary>
    private void Pay(SaveDbContext db, Loan loan, Dictionary<Guid, Aircraft> aircraft, Action<LedgerCategory, decimal, string, DateTime> book, ref decimal cash, Company company, Func<Aircraft?, bool> busy, IReadOnlyCollection<Loan> loans)
    {
        // Every line this payment books is dated on its due date, not at the time of the pass.
        var due = loan.NextDueUtc;
        var n = loan.PaymentsMade + 1;
        var tail = Tail(loan, aircraft);

        decimal interest = 0m, principal = 0m;
        bool cashShort;
        // A lease pays its whole payment as rent and leaves the balance untouched.
        if (loan.Kind == LoanKind.Lease)
        {
            // The shortfall is judged on cash before the payment is booked.
            cashShort = cash < loan.MonthlyPayment;
            book(LedgerCategory.LeasePayment, -loan.MonthlyPayment, $"Lease {tail?.Registration}, payment {n} of {loan.TermMonths}", due);
        }
        else
        {
            // Principal is the payment less interest, capped at the balance. With a payment of
            // 1,000, interest of 250 and a balance of 5,000 it is 750; with a balance of 600 it is
            // 600. The last month takes the whole balance.
            interest = LoanMath.InterestDue(loan, loan.Balance);
            principal = loan.Kind == LoanKind.LeaseToBuy ? LoanMath.LeaseToBuyPrincipal(loan, loan.Balance, interest)
                        : loan.RemainingMonths <= 1 ? loan.Balance
                        : Math.Min(loan.Balance, loan.MonthlyPayment - interest);
            // At a lease-to-buy's last month the cash must cover the whole remaining balance,
            // which is booked below as the final payment.
            cashShort = cash < interest + (loan.Kind == LoanKind.LeaseToBuy && loan.RemainingMonths <= 1 ? loan.Balance : principal);
            var what = loan.Kind switch
            {
                LoanKind.Aircraft => $"Aircraft loan ({tail?.Registration})",
                LoanKind.LeaseToBuy => $"Lease-to-buy ({tail?.Registration})",
                LoanKind.Training => "Training loan",
                _ => "Loan",
            };
            book(LedgerCategory.LoanInterest, -interest, $"{what} interest, payment {n} of {loan.TermMonths}", due);
            book(LedgerCategory.LoanPrincipal, -principal, $"{what} principal, payment {n} of {loan.TermMonths}", due);
            // The payment is booked whether or not cash covers it, so a short payment drives cash
            // further negative.
            loan.Balance -= principal;
        }

        // Payments made and the next due date move on even when the payment was short.
        loan.PaymentsMade = n;
        loan.NextDueUtc = LoanMath.DueDate(loan, n + 1);

        if (cashShort)
        {
            // The late fee is based on the lease payment, or on the interest and principal just
            // booked.
            loan.MissedInARow++;
            book(LedgerCategory.Penalty, -LoanMath.LateFee(loan.Kind == LoanKind.Lease ? loan.MonthlyPayment : interest + principal, khb), $"Late fee: payment {n} not covered by cash ({loan.MissedInARow} in a row)", due);
            khd.LogWarning("Loan {Id}: payment {N} missed ({Missed} in a row)", loan.Id, n, loan.MissedInARow);
        }
        else
        {
            // A covered payment breaks a run of misses.
            loan.MissedInARow = 0;
        }

        // Judged on cash after this payment and any late fee.
        if (Called(loan, cash, loans))
        {
            // A call waits for the tail to come home; a later visit carries it through.
            if (busy(tail))
            {
                khd.LogWarning("Loan {Id}: the bank calls it once {Registration} is parked, off its trip and back from any renter", loan.Id, tail!.Registration);
                return;
            }
            // A call made here is dated at the payment's due date.
            CallLoan(db, loan, tail, aircraft, book, company, due, loans);
            return;
        }

        if (loan.Kind == LoanKind.Lease)
        {
            // The lease end waits for the last payment.
            if (loan.RemainingMonths > 0) return;
            if (busy(tail))
            {
                khd.LogInformation("Lease {Id}: the term is over; {Registration} goes back once it's parked and off its trip", loan.Id, tail!.Registration);
                return;
            }
            EndLeaseTerm(db, loan, tail, aircraft, company, due);
            return;
        }

        if (loan.Kind == LoanKind.LeaseToBuy)
        {
            if (loan.RemainingMonths > 0) return;
            // At the end the remaining balance is paid, any deposit comes back, and the tail
            // becomes owned.
            if (loan.Balance > 0m)
                book(LedgerCategory.LoanPrincipal, -loan.Balance, $"Lease-to-buy final payment: {tail?.Registration} is yours", due);
            if (loan.Deposit > 0m)
                book(LedgerCategory.LeaseDeposit, loan.Deposit, $"Lease-to-buy deposit refunded: {tail?.Registration}", due);
            if (tail is not null)
                tail.Tenure = AircraftTenure.Owned;
            loan.Status = LoanStatus.PaidOff;
            loan.ClosedUtc = due;
            loan.Balance = 0m;
            khd.LogInformation("Lease-to-buy {Id} completed; {Registration} owned", loan.Id, tail?.Registration);
            return;
        }

        // A balance of half a cent or less counts as paid off.
        if (loan.Balance <= 0.005m)
        {
            loan.Status = LoanStatus.PaidOff;
            loan.ClosedUtc = due;
            loan.Balance = 0m;
        }
    }

    // ---- repossession --------------------------------------------------

    /// <summary>
    /// The call: the bank sells a repossessed aircraft, open squawks are billed, the
    /// unpaid balance comes off, the loan closes as repossessed and the company is
    /// marked as defaulted.
    /// </summary>
    private void CallLoan(SaveDbContext db, Loan loan, Aircraft? tail, Dictionary<Guid, Aircraft> aircraft, Action<LedgerCategory, decimal, string, DateTime> book, Company company, DateTime when, IReadOnlyCollection<Loan> loans)
    {
        // Kept before the loan is closed, for the messages and for forgiveness.
        var missed = loan.MissedInARow;
        // Only an aircraft loan's tail is sold by the bank. Its value and fitted cabin, times the
        // repossession percentage over 100, are passed to AircraftMarket.RoundTo with a step of
        // 1,000.
        if (tail is not null && loan.Kind == LoanKind.Aircraft && khe is not null)
        {
            var value = (ValueOf(tail) + FittedValue(db, tail, when)) * (decimal)khe.RepossessionPercentOfValue / 100m;
            book(LedgerCategory.AircraftSale, AircraftMarket.RoundTo(value, 1000m), $"Repossessed: {tail.Registration} sold by the bank", when);
        }
        // The cost of open squawks is booked as a negative amount: against the sale proceeds when
        // the bank sold the tail, as repairs otherwise.
        if (tail is not null && khf is not null && khi?.Squawks is { Enabled: true })
        {
            var type = tail.Type ?? db.AircraftTypes.AsNoTracking().FirstOrDefault(t => t.Id == tail.AircraftTypeId);
            if (type is not null)
            {
                var open = db.Squawks.Where(s => s.AircraftId == tail.Id && s.FixedUtc == null).ToList();
                var sold = loan.Kind == LoanKind.Aircraft;
                book(sold ? LedgerCategory.AircraftSale : LedgerCategory.MaintenanceWork, -FleetService.CloseOpenSquawks(company, type, open, when, khi, khf), FleetService.SquawksText(sold ? $"Open squawks the bank's buyer found: {tail.Registration}" : $"Open squawks billed as the lessor took {tail.Registration} back", open.Count), when);
            }
        }
        // The unpaid balance leaves cash as principal, except on a lease-to-buy.
        if (loan.Balance > 0m && loan.Kind != LoanKind.LeaseToBuy)
            book(LedgerCategory.LoanPrincipal, -loan.Balance, $"Loan called after {missed} missed payments", when);
        // A weekly lease-to-buy forgives its missed payments when the lessor takes the
        // tail back.
        if (loan.IsWeekly && loan.Kind == LoanKind.LeaseToBuy && missed > 0)
        {
            // Each missed payment is credited back, with interest capped at the payment. With a
            // payment of 500, interest of 120 and 2 misses, this gives +240 interest, +760
            // principal and two late fees.
            var interest = Math.Min(loan.MonthlyPayment, LoanMath.InterestDue(loan, loan.Balance));
            var why = $"{missed} missed payment{(missed == 1 ? "" : "s")} forgiven: the lessor took {tail?.Registration ?? "the aircraft"} back";
            book(LedgerCategory.LoanInterest, missed * interest, $"Lease-to-buy interest, {why}", when);
            book(LedgerCategory.LoanPrincipal, missed * (loan.MonthlyPayment - interest), $"Lease-to-buy principal, {why}", when);
            book(LedgerCategory.Penalty, missed * LoanMath.LateFee(loan.MonthlyPayment, khb), $"Late fees, {why}", when);
            // Clearing the weekly training loans' misses keeps them from being called on the same
            // shortfall.
            foreach (var training in loans.Where(l => l.IsWeekly && l.Kind == LoanKind.Training && l.Status == LoanStatus.Active))
                training.MissedInARow = 0;
        }
        // The default date set here is what LoanMath later reads for credit and loan blockers.
        loan.Status = LoanStatus.Defaulted;
        loan.ClosedUtc = when;
        loan.Balance = 0m;
        company.LoanDefaultUtc = when;
        if (tail is not null)
        {
            // Dropping the tail from the dictionary makes later Tail lookups in this pass return
            // null.
            FleetService.Remove(db, company, tail, when);
            aircraft.Remove(tail.Id);
        }
        khd.LogWarning("Loan {Id} ({Kind}) called by the bank after {Missed} missed payments", loan.Id, loan.Kind, missed);
    }

    /// <summary>A lease over its term: the lessor is billed any open squawks and the
    /// aircraft goes back. Without an aircraft the lease simply closes.</summary>
    private void EndLeaseTerm(SaveDbContext db, Loan loan, Aircraft? tail, Dictionary<Guid, Aircraft> aircraft, Company company, DateTime when)
    {
        // Without a tail or fleet options, the lease simply closes as repaid.
        if (tail is not null && khe is not null)
        {
            if (khi?.Squawks is { Enabled: true } && khf is not null)
            {
                var type = tail.Type ?? db.AircraftTypes.AsNoTracking().FirstOrDefault(t => t.Id == tail.AircraftTypeId);
                if (type is not null)
                    FleetService.BillOpenSquawks(db, company, type, db.Squawks.Where(s => s.AircraftId == tail.Id && s.FixedUtc == null).ToList(), when, $"Open squawks billed at the lease's end: {tail.Registration}", LedgerCategory.MaintenanceWork, khi, khf);
            }
            // The aircraft goes back through FleetService, and this pass no longer tracks it.
            FleetService.EndLease(db, company, loan, tail, when, khe);
            aircraft.Remove(tail.Id);
        }
        else
        {
            loan.Status = LoanStatus.PaidOff;
            loan.ClosedUtc = when;
        }
        // Logged for both branches.
        khd.LogInformation("Lease {Id} ended; aircraft returned", loan.Id);
    }
}
