/*
 * Prices one airport's FBOs, checks whether an FBO can be bought or opened, and runs the exclusive
 * monthly fuel contracts that chains offer. AirportAsync builds the per-FBO daily income, yearly
 * profit and purchase price from the fuel quote, the unsold owned FBOs, a visits factor and the
 * income from based operators. BuyAsync and OpenAsync hold the game lock, price the airport again,
 * check the result with BuyProblem or OpenProblem, and then hand off to AcquireAsync. ProblemAsync
 * runs the same checks plus a cash check, without the lock and without writing. SignContractAsync
 * and ContractsCatchUpAsync change FboContract rows, and Blocked decides whether a chain can be
 * signed now.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

/// <summary>You and the FBOs in the world: what they earn, what yours cost to
/// open or buy, and the chains' contracts</summary>
public sealed partial class FacilityService : IFacilityService
{
    /// <summary>
    /// Blocked matches EndReason against this exact text, so a contract ended with any other
    /// wording does not start the wait until next month.
    /// </summary>
    private const string EndedByYou="Ended by you";

    private IDbContextFactory<SaveDbContext> _saveFactory;

    private FacilityOptions _options;

    private EconomyOptions _economy;

    private FuelService _fuel;

    private TimeProvider _time;

    private ILogger<FacilityService> _logger;

    private RegionPullService? _pull;

    private Newswire? _newswire;

    private CompanyNewsLog? _companyNews;
    /// <summary>
    /// BuyAsync, OpenAsync and SignContractAsync enter this lock, so their reads and writes don't
    /// overlap.
    /// </summary>
    private readonly GameLock _game;
    private readonly SemaphoreSlim _gate=new(1,1);
    private FboContractOptions Contracts=>_options.Contracts;
    public FacilityService(
        IDbContextFactory<SaveDbContext> saveFactory,FacilityOptions options,EconomyOptions economy,
        FuelService fuel,TimeProvider time,ILogger<FacilityService>logger,
        GameLock? game=null,RegionPullService? pull=null,Newswire? newswire=null,
        CompanyNewsLog? companyNews=null)
    {
        _saveFactory=saveFactory;_options=options;_economy=economy;_fuel=fuel;_time=time;_logger=logger;
        _pull=pull;_newswire=newswire;_companyNews=companyNews;
        // With no lock passed in, the instance makes its own, and that lock is shared with no
        // other holder.
        _game=game??new GameLock();
    }
    /// <summary>
    /// Every contract time is compared in UTC against this value.
    /// </summary>
    private DateTime Now=>_time.GetUtcNow().UtcDateTime;
    /// <summary>What one airport's FBOs cost you to open and own, and what each
    /// earns you</summary>
    public async Task<AirportFbos> AirportAsync(string icao,CancellationToken ct=default)
    {
        // The query below compares AirportIcao exactly, so " kjfk " and "KJFK" must become the
        // same key first.
        icao=icao.Trim().ToUpperInvariant();
        var quote=await _fuel.QuoteAsync(icao,ct);
        await using var db=await _saveFactory.CreateDbContextAsync(ct);
        // The query filter named "Company" is lifted, and SoldUtc == null keeps only FBOs still
        // held.
        var owned=await db.OwnedFbos.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(o=>o.AirportIcao==icao&&o.SoldUtc==null).ToListAsync(ct);
        // How busy the airport is
        var visits=await VisitsFactorAsync(icao,ct);
        var (shares,scores,tiers)=Standing(quote,owned,visits);
        // What the operators based here add to each FBO's day
        var based=await BasedAsync(quote,ct);
        var tier=quote.Setup.Tier;
        var offers=quote.Prices.Select(p=>
        {
            var share=shares.GetValueOrDefault(p.Fbo.Id);
            // Item1 is a per-day amount: it is added once to daily income and 365 times to yearly
            // profit, so 200 a day adds 73,000 a year.
            var badging=based.TryGetValue(p.Fbo.Id,out var l)?l.Item1:decimal.Zero;
            // A year's running profit, and the price that pays for that year
            var profit=FboEconomics.YearlyProfit(tier,share,p.JetA,quote.CostBasis,_options,visits)
                +badging*365;
            // The score goes out only when On is true; otherwise it is null.
            return new FboOffer(p.Fbo.Id,p.Fbo.Name,p.JetA,quote.IsOwned(p.Fbo.Id),
                share,FboEconomics.DailyIncome(tier,share,p.JetA,quote.CostBasis,_options,visits)+badging,
                profit,FboEconomics.PurchasePrice(profit,_options),
                quote.Owners?.GetValueOrDefault(p.Fbo.Id),On?scores.GetValueOrDefault(p.Fbo.Id):null,p.Fbo.Tier);
        }).ToList();
        var tierKey=tier.ToString();
        // The tier's name is the key for every option lookup. A missing cost reads as zero. A
        // missing MaxFbos reads as 1, so a tier with no entry and one priced FBO can't take
        // another. An airport with an empty name can never be opened.
        return new AirportFbos(icao,quote.AirportName,tier,offers,
            _options.OpenCost.GetValueOrDefault(tierKey),_options.MonthlyCost.GetValueOrDefault(tierKey),
            quote.AirportName.Length>0&&
            quote.Prices.Count<_options.MaxFbos.GetValueOrDefault(tierKey,1),quote.CostBasis);
    }
    /// <summary>Why someone can't sign this chain's contract right now, in
    /// words; null when they can</summary>
    private string? Blocked(IReadOnlyList<FboContract>ch,string key,DateTime now)
    {
        // An active contract is exclusive
        var active=ch.FirstOrDefault(c=>c.Status==FboContractStatus.Active);
        // The list holds only the signing company's contracts, so any active one blocks every
        // chain, including the same chain signed again.
        if(active!=null)
            return active.ChainKey==key?"Your contract.":
                $"Your contract with {active.ChainName} is exclusive: end it first.";
        // Max over nullable dates returns null when no lockout is still running; with several, the
        // latest one sets the date.
        var wall=ch.Where(c=>c.ChainKey==key&&c.LockoutUntilUtc>now)
            .Select(c=>c.LockoutUntilUtc).Max();
        if(wall!=null)return string.Create(CultureInfo.InvariantCulture,
            $"Ended for its breaches: no offer before {wall:MMM d}.");
        // The wait runs to the next first of the month: a contract ended on 14 March blocks until
        // 1 April.
        var month=new DateTime(now.Year,now.Month,1,0,0,0,DateTimeKind.Utc);
        if(ch.Any(c=>c.EndReason==EndedByYou&&c.EndedUtc>=month))
            return string.Create(CultureInfo.InvariantCulture,
                $"You ended a contract this month: a new one can start on {month.AddMonths(1):MMM d}.");
        return null;
    }
    /// <summary>
    /// An exemption decides the text first; with none, the text depends only on whether fuel was
    /// bought or the aircraft was parked.
    /// </summary>
    private static string StopText(FboUse u)=>u.Exemption switch
    {
        ContractExemption.ChainFull=>(u.Kind==FboUseKind.Fuel?"Fuel":"Parked")
            +" elsewhere: the chain was full",
        ContractExemption.ServiceMissing=>"Parked elsewhere for a service the chain lacks",
        ContractExemption.Diverted=>"Diverted",
        ContractExemption.OwnFbo=>"At your own FBO",
        _=>u.Kind==FboUseKind.Fuel?"Fuel bought at another FBO":"Parked at another FBO",
    };
    public async Task<IReadOnlyList<string>>SignContractAsync(string chainKey,CancellationToken ct=default)
    {
        // The messages explain a refusal, and an empty list means the contract was signed.
        if(!Contracts.Enabled)return["FBO contracts are off."];
        using var _=await _game.EnterAsync(ct);
        await using var db=await _saveFactory.CreateDbContextAsync(ct);
        var company=await db.Companies.Select(c=>c.Id).FirstOrDefaultAsync(ct);
        var now=Now;
        var chain=FboContracts.Chains(_fuel.CuratedFbos,true,Contracts)
            .FirstOrDefault(c=>c.Key==chainKey);
        if(chain==null)return["That chain offers no contracts."];
        var contracts=await db.FboContracts.Where(c=>c.CompanyId==company).ToListAsync(ct);
        var blocked=Blocked(contracts,chainKey,now);
        if(blocked!=null)return[blocked];
        // Only fuel bought from this chain in the last 90 days counts toward the level.
        var since=now.AddDays(-90);
        // The level is earned by what the chain has sold you in those 90 days
        var gallons=await db.FboUses.Where(u=>u.CompanyId==company&&u.ChainKey==chainKey
            &&u.Kind==FboUseKind.Fuel&&u.AtUtc>=since).SumAsync(u=>u.Gallons,ct);
        var level=FboContracts.Level(gallons,Contracts);
        if(level==null)return["The contracts have no levels."];
        // A standing offer for this chain is taken up, else a new contract
        var contract=contracts.FirstOrDefault(c=>c.ChainKey==chainKey
            &&c.Status==FboContractStatus.Offered&&c.OfferExpiresUtc>now);
        // An offer whose OfferExpiresUtc has passed is not reused, so a new row is added instead.
        if(contract==null)
        {
            contract=new FboContract
            {
                CompanyId=company,ChainKey=chainKey,ChainName=chain.Name,Level=level.Name,
            };
            db.FboContracts.Add(contract);
        }
        contract.Status=FboContractStatus.Active;contract.Level=level.Name;
        contract.StartedUtc=now;
        contract.MonthFromUtc=now;
        // A TermMonths of zero or less still renews one month out, and signing on 31 January with
        // a one-month term renews on the last day of February.
        contract.RenewsUtc=now.AddMonths(Math.Max(1,Contracts.TermMonths));
        // Signing one contract declines any other's offer
        foreach(var other in contracts.Where(c=>c!=contract&&c.Status==FboContractStatus.Offered))
        {
            other.Status=FboContractStatus.Ended;other.EndedUtc=now;
            other.EndReason="Another contract was signed";
        }
        // A single save commits the activation and the declines together.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("FBO contract signed with {Chain} at {Level} ({Gallons:N0} gal in 90 days)",
            chain.Name,level.Name,gallons);
        return[];
    }
    /// <summary>Declines lapsed offers, settles every full month of each active
    /// contract up to the one the clock is in, and makes an offer where due</summary>
    private async Task ContractsCatchUpAsync(SaveDbContext db,DateTime now,
        CancellationToken ct)
    {
        // A standing offer that lapsed unsigned is a decline
        foreach(var old in await db.FboContracts
            .Where(c=>c.Status==FboContractStatus.Offered&&c.OfferExpiresUtc<=now).ToListAsync(ct))
            {old.Status=FboContractStatus.Ended;old.EndedUtc=now;old.EndReason="The offer lapsed";}
        var monthStart=new DateTime(now.Year,now.Month,1,0,0,0,DateTimeKind.Utc);
        var active=await db.FboContracts.Where(c=>c.Status==FboContractStatus.Active)
            .ToListAsync(ct);
        // Offers that lapsed are declined before months are settled. Settling happens even when
        // contracts are turned off, while new offers need Contracts.Enabled.
        foreach(var c in active)await SettleMonthsAsync(db,c,monthStart,ct);
        if(Contracts.Enabled)await OfferFboContractsAsync(now,db,ct);
    }
    /// <summary>Buys an existing FBO off the airport</summary>
    public async Task<IReadOnlyList<string>>BuyAsync(string icao,string fboId,CancellationToken ct=default)
    {
        using var _=await _game.EnterAsync(ct);
        // The airport is priced inside the lock, so the checks and the price use the current
        // figures.
        var airport=await AirportAsync(icao,ct);
        var problem=BuyProblem(airport,fboId);
        if(problem!=null)return[problem];
        // BuyProblem returns null only when this FBO is in the list, so First always finds it
        // here.
        var offer=airport.Fbos.First(f=>f.FboId==fboId);
        // An offer with no tier gets the Standard defaults.
        return await AcquireAsync(airport,fboId,offer.Name,offer.Price,false,
            FboOfferingRules.DefaultsFor(offer.Tier??FboTier.BrandedMid,Offer),ct);
    }
    /// <summary>Opens an FBO of your own</summary>
    public async Task<IReadOnlyList<string>>OpenAsync(string icao,string name,CancellationToken ct=default)
    {
        using var _=await _game.EnterAsync(ct);
        // The airport is priced again, as it is now
        var airport=await AirportAsync(icao,ct);
        var problem=OpenProblem(airport,name);
        // The new id is "own-" followed by the Guid's 32 hex digits, so it can't match an existing
        // fboId.
        return problem!=null?[problem]
            :await AcquireAsync(airport,"own-"+Guid.NewGuid().ToString("N"),name.Trim(),
                airport.OpenCost,true,FboOfferings.Standard,ct);
    }
    /// <summary>Why this purchase or opening wouldn't go through; null when
    /// it would</summary>
    public async Task<string?>ProblemAsync(string icao,string? fboId,string? newName,CancellationToken ct=default)
    {
        // No lock is taken here, so the answer can be out of date by the time BuyAsync or
        // OpenAsync checks again.
        var airport=await AirportAsync(icao,ct);
        // A null fboId means the player is opening an FBO; a null name becomes empty and fails the
        // length check.
        var problem=fboId!=null?BuyProblem(airport,fboId):OpenProblem(airport,newName??"");
        if(problem!=null)return problem;
        var price=fboId!=null?airport.Fbos.First(f=>f.FboId==fboId).Price:airport.OpenCost;
        await using var db=await _saveFactory.CreateDbContextAsync(ct);
        var cash=await LedgerQueries.CashAsync(db,ct);
        return CashProblem(price,airport.MonthlyCost,cash);
    }
    private static string? BuyProblem(AirportFbos airport,string fboId)
    {
        var offer=airport.Fbos.FirstOrDefault(f=>f.FboId==fboId);
        if(offer==null)return"That FBO isn't at this airport.";
        if(offer.Owned)return"It's already yours.";
        // An FBO already owned by someone else can't be bought.
        return offer.OwnerName==null?null
            :offer.Name+" is "+offer.OwnerName+"'s: an FBO has one owner in the world, and it isn't for sale.";
    }
    private static string? OpenProblem(AirportFbos airport,string name)
    {
        if(!airport.CanOpen)
            return airport.Icao+" has no room for another FBO (or isn't in the airport database).";
        var length=name.Trim().Length;
        // Length is counted after trimming, so "  ab  " counts as 2 and is refused.
        return length<3||length>60?"Give the FBO a name (3 to 60 characters).":null;
    }
    /// <summary>
    /// Cash must cover the price plus one month's running cost: with a price of 500,000, a monthly
    /// cost of 20,000 and 510,000 in cash, the message asks for 520,000.
    /// </summary>
    private static string? CashProblem(decimal price,decimal monthlyCost,decimal cash)
        =>cash<price+monthlyCost
            ?$"You need {Usd.Text(price+monthlyCost)} ({Usd.Text(price)} plus the first month's running costs); you have {Usd.Text(cash)}."
            :null;
}
