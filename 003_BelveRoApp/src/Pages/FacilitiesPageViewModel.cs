/*
 * Drives the Facilities page: a hangar row for each aircraft, the FBO contract card and the chains
 * on offer, the company's own FBOs, and the FBOs at one looked-up airport. LoadAsync reads
 * hangars, owned FBOs, arrivals and cash together and rebuilds every bound collection and summary.
 * It then lands on an airport, whose FBO offers and hangar quotes LoadAirportAsync puts into
 * Offers. Every command goes through RunAsync, which makes one facility-service call, usually
 * after a confirmation dialog, and then reloads the whole page so the rows show the service's new
 * state. Changing Airport or HangarFor reloads that airport's offers, and a reply for an airport
 * no longer in the box is dropped.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// Facilities: the company's hangars (where its aircraft shelter overnight)
/// and the FBOs the company owns or may buy.
/// </summary>
public sealed partial class FacilitiesPageViewModel(IFacilityService facilities, FacilityOptions options,
    ILogger<FacilitiesPageViewModel> logger, ToastService toasts, ILedgerService ledger) : PageViewModel {
    public override string Title => "Facilities";
    public override string Section => "Company";
    public override string Icon => "IconWarehouse";
    public override string Subtitle => "Hangars and the FBOs you run";
    public override string Placeholder => "";
    public ObservableCollection<HangarRow> Hangars { get; } = [];
    public ObservableCollection<OwnedFboRow> Owned { get; } = [];
    public ObservableCollection<FboOfferRow> Offers { get; } = [];
    /// <summary>
    /// Computed from the collection, which doesn't notify this property when it changes, so
    /// LoadAsync raises it by hand after each rebuild.
    /// </summary>
    public string HangarsEmpty => Hangars.Count == 0
        ? "No aircraft to shelter yet. Once you have one, rent a spot where it is parked." : "";
    public string OwnedEmpty => Owned.Count == 0
        ? "You don't own an FBO. Look one up below." : "";

    /// <summary>
    /// Setting ShowAirport to false and then true raises two changes, so a bound view reacts even
    /// when it was already shown. Assigning a different Airport with three or more characters
    /// starts LoadAirportAsync through OnAirportChanged.
    /// </summary>
    public override void OpenView(string view) {
        ShowAirport = false;
        Airport = view;
        ShowAirport = true;
    }

    public override void OnNavigatedFrom() => ShowAirport = false;

    public override RuleList HowItWorks => Rules;

    /// <summary>
    /// Built fresh on every read, so the list follows the options as they stand. De-icing changes
    /// the hangar wording, and the hangar-night and contract rules appear only when those options
    /// are enabled.
    /// </summary>
    public RuleList Rules {
        get {
            var r = new RuleList {
                new Rule("Your choice", "Nothing here is charged unless you take it on."),
                new Rule("Hangar spot", $"Keeps one aircraft out of the weather at one airport and FBO you choose ({(options.DeIcing.Enabled ? "no overnight wear, no de-icing" : "no overnight wear")}), monthly."),
            };
            if (options.HangarNights.Enabled) {
                r.Add(new Rule("Hangar night", "Tonight at the FBO it's parked at, a seventh of that FBO's month, night after night until it leaves."));
                r.Add(new Rule("Overnight setting", "Never, when it's freezing, or always: the aircraft books its own hangar night where it lands."));
            }
            if (options.Contracts.Enabled) {
                r.Add(new Rule("FBO contract", $"One chain at a time: {ContractGives()}, for parking and fuelling with it wherever it's on the field."));
            }
            r.Add(new Rule("FBO income", "The airport's business-aviation traffic (fuel margin, handling), shared with its other FBOs by price; booked at month end."));
            r.Add(new Rule("FBO costs", "Staff and rent monthly; your fleet gets a free hangar and fuel at cost there."));
            r.Add(new Rule("A new FBO", $"Starts at {options.NewFboStartPercent:0}% of its pull and builds up over {options.NewFboRampMonths:0} months."));
            return r;
        }
    }

    /// <summary>
    /// Null when no contract is active; ContractsEmpty reads this to decide whether to show its
    /// invitation.
    /// </summary>
    [ObservableProperty] private ContractCardRow? _contract;
    [ObservableProperty] private bool _contractsOn;
    [ObservableProperty] private HangarAircraftChoice? _hangarFor;

    public ObservableCollection<ContractChainRow> Chains { get; } = [];
    public ObservableCollection<HangarAircraftChoice> HangarAircraft { get; } = [];

    /// <summary>
    /// Depends on Contract, which doesn't notify this property, so LoadContractsAsync raises it
    /// after setting the card.
    /// </summary>
    public string ContractsEmpty => Contract is null
        ? $"No FBO contract. Sign one with a chain: {ContractGives()}, for parking and fuelling with it wherever it's on the field."
        : "";

    /// <summary>
    /// With ramp fees on this reads "its fuel for less, its fees waived, services and hangars
    /// cheaper"; with them off, the middle clause is dropped.
    /// </summary>
    private string ContractGives() =>
        "its fuel for less" + (options.RampFees.Enabled ? ", its fees waived" : "") + ", services and hangars cheaper";

    /// <summary>
    /// Reads the active contract and the chains on offer. Any failure is logged at debug level and
    /// only switches ContractsOn off, leaving the previous card and chain rows as they were.
    /// </summary>
    private async Task LoadContractsAsync() {
        FboContractsView view;
        try {
            view = await facilities.ContractsAsync();
        } catch (Exception ex) {
            logger.LogDebug(ex, "FBO contracts couldn't be read (a server from before them)");
            ContractsOn = false;
            return;
        }
        ContractsOn = view.Enabled;
        Contract = view.Active is null ? null : Card(view.Active);
        Chains.Clear();
        // Network chains get a fixed description instead of a location count. The 90-day usage
        // line appears when gallons or stops are nonzero, with singular forms where the count is
        // 1, for example "1,200 gal · 1 stop · 3 airports". The saving stays blank at zero, and a
        // chain can be signed only when Blocked is null; otherwise Blocked is the reason shown.
        foreach (var c in view.Chains) {
            Chains.Add(new ContractChainRow(c.ChainKey, c.Name,
                c.IsNetwork ? "Independents at smaller fields" : $"{c.Locations} FBOs",
                c.Gallons90d > 0 || c.Stops90d != 0
                    ? string.Format(CultureInfo.InvariantCulture, "{0:N0} gal · {1} stop{2} · {3} airport{4}",
                        c.Gallons90d, c.Stops90d, c.Stops90d == 1 ? "" : "s",
                        c.Airports90d, c.Airports90d == 1 ? "" : "s")
                    : "Not used in 90 days",
                c.WouldHaveSaved90d > 0 ? Usd(c.WouldHaveSaved90d) : "",
                c.Terms.Level, Terms(c.Terms),
                c.Blocked is null, c.Blocked ?? "",
                c.OfferExpiresUtc is { } x ? "Offered until " + Dates.Short(x) : ""));
        }
        OnPropertyChanged(nameof(ContractsEmpty));
    }

    /// <summary>
    /// One-line summary of a chain's terms. With hangar nights on it quotes the nightly discount,
    /// where 100 or more reads "free"; otherwise it quotes the monthly discount. The fee waiver is
    /// added only when the chain waives handling and ramp fees are enabled. Example: 10, 15, 50 and
    /// waived give "10% off the fuel margin · services 15% less · hangar nights 50% less · fees
    /// waived".
    /// </summary>
    private string Terms(FboContractTerms t) {
        var hangar = options.HangarNights.Enabled
            ? "hangar nights " + (t.HangarNightOffPercent >= 100
                ? "free"
                : string.Format(CultureInfo.InvariantCulture, "{0:0}% less", t.HangarNightOffPercent))
            : string.Format(CultureInfo.InvariantCulture, "monthly hangars {0:0}% less", t.HangarMonthOffPercent);
        return string.Format(CultureInfo.InvariantCulture,
            "{0:0}% off the fuel margin · services {1:0}% less · {2}",
            t.FuelMarginOffPercent, t.ServicesOffPercent, hangar)
            + (t.HandlingWaived && options.RampFees.Enabled ? " · fees waived" : "");
    }

    /// <summary>
    /// Builds the active contract's card: one term cell for each enabled feature, this month's
    /// saving, the compliance cells, the missed stops and the chargeback note, whose wording
    /// follows the ramp-fee and de-icing options.
    /// </summary>
    private ContractCardRow Card(FboContractCard c) {
        var terms = new List<FboCell> {
            new("Fuel", $"{c.Terms.FuelMarginOffPercent:0}% off", "the FBO's margin over cost", ""),
        };
        if (options.RampFees.Enabled) {
            terms.Add(new FboCell("Ramp and handling", c.Terms.HandlingWaived ? "Waived" : "As posted",
                "at its FBOs", c.Terms.HandlingWaived ? "Good" : ""));
        }
        terms.Add(new FboCell("Services", $"{c.Terms.ServicesOffPercent:0}% less",
            options.DeIcing.Enabled ? "catering, cars, customs, cleans, de-icing" : "catering, cars, customs, cleans", ""));
        terms.Add(options.HangarNights.Enabled
            ? new FboCell("Hangar nights", c.Terms.HangarNightOffPercent >= 100
                    ? "Free" : $"{c.Terms.HangarNightOffPercent:0}% less",
                $"a month {c.Terms.HangarMonthOffPercent:0}% less", "")
            : new FboCell("Monthly hangars", $"{c.Terms.HangarMonthOffPercent:0}% less", "at its FBOs", ""));
        terms.Add(new FboCell("Saved this month", Usd(c.MonthSaved), "kept if the month holds", "Good"));

        // Nothing is judged until a stop is counted. After that the card is Good when compliance
        // reaches the minimum, otherwise Bad. Example: 9 of 10 kept, 90% against a 90 minimum, is
        // Good; 8 of 10 at 80% is Bad.
        var tone = c.MonthCounted == 0 ? "" : c.MonthCompliance >= c.MinCompliancePercent ? "Good" : "Bad";
        // Compliance cells appear only once a stop has been counted; until then the card shows the
        // "No stop at its airports yet" line instead.
        var counted = c.MonthCounted == 0 ? (IReadOnlyList<FboCell>)[] : [
            new FboCell("Stops kept", string.Format(CultureInfo.InvariantCulture, "{0} of {1}",
                c.MonthKept, c.MonthCounted), "this month, at its airports", ""),
            new FboCell("Kept", string.Format(CultureInfo.InvariantCulture, "{0:0}%", c.MonthCompliance),
                string.Format(CultureInfo.InvariantCulture, "{0:0}% keeps the savings", c.MinCompliancePercent), tone),
            new FboCell("Months under", string.Format(CultureInfo.InvariantCulture, "{0}", c.BreachMonths),
                "two end it", c.BreachMonths > 0 ? "Bad" : ""),
        ];

        // Each missed stop becomes "date · ICAO · what", in the order the card lists them.
        var missed = new List<string>();
        missed.AddRange(c.Missed.Select(m => $"{Dates.Short(m.AtUtc)} · {m.AirportIcao} · {m.What}"));

        return new ContractCardRow(c.Name + ", " + c.Terms.Level,
            "Renews " + Dates.Short(c.RenewsUtc) + " · since " + Dates.Short(c.StartedUtc),
            terms,
            c.MonthCounted == 0 ? "No stop at its airports yet this month." : "",
            tone,
            missed,
            c.LastMonth is null ? "" : "Last month: " + c.LastMonth,
            counted,
            string.Format(CultureInfo.InvariantCulture,
                "A month under {0:0}% is charged back its fuel savings{1}; its {2} discounts stay yours.",
                c.MinCompliancePercent, options.RampFees.Enabled ? " and the waived fees" : "",
                options.DeIcing.Enabled ? "services, de-icing and hangar" : "services and hangar"));
    }

    /// <summary>
    /// Finds the chain row by key. An unknown key or a declined dialog returns with nothing signed,
    /// though RunAsync still reloads the page. An empty issues list from the service means the
    /// contract was signed; otherwise the issues are joined into Status.
    /// </summary>
    [RelayCommand]
    private async Task SignContractAsync(string key) {
        await RunAsync("Signing the contract", async () => {
            var chain = Chains.FirstOrDefault(c => c.Key == key);
            if (chain is null || !Confirm($"Sign a {chain.Level} contract with {chain.Name}?\n\n" +
                $"{chain.Terms}. In return you park and fuel with it wherever it's on the field. " +
                $"A month under 90% of those stops kept is charged back its savings, and two such months end it."))
                return;
            var issues = await facilities.SignContractAsync(key);
            Status = issues.Count == 0 ? $"Your contract with {chain.Name} starts now." : string.Join(" ", issues);
            if (issues.Count == 0) {
                toasts.Show($"Contract with {chain.Name}", "Its FBOs are now your first choice wherever they're on the field.");
            }
        });
    }

    /// <summary>
    /// Uses the card as last loaded. With no card there is nothing to end, and the service isn't
    /// called.
    /// </summary>
    [RelayCommand]
    private async Task EndContractAsync() {
        await RunAsync("Ending the contract", async () => {
            var active = Contract;
            if (active is null || !Confirm($"End your contract with {active.Title}?\n\n" +
                "Its prices and waivers stop now; this month's savings stay yours."))
                return;
            var issues = await facilities.EndContractAsync();
            Status = issues.Count == 0 ? "Contract ended." : string.Join(" ", issues);
        });
    }

    [RelayCommand]
    private async Task BookNightAsync(Guid aircraftId) {
        await RunAsync("Booking the hangar night", async () => {
            var issues = await facilities.BookHangarNightAsync(aircraftId);
            Status = issues.Count == 0 ? "Hangar booked for tonight, and each night until it leaves; the nights are paid as they pass." : string.Join(" ", issues);
            if (issues.Count == 0) toasts.Show("Hangar booked tonight", "Paid night by night until the aircraft leaves.");
        });
    }

    /// <summary>
    /// Steps the setting Never, WhenFreezing, AlwaysBook and back to Never. An aircraft missing
    /// from Hangars counts as Never, so it moves to WhenFreezing. No status text is set; the reload
    /// shows the new setting through OvernightText.
    /// </summary>
    [RelayCommand]
    private async Task CycleOvernightAsync(Guid aircraftId) {
        await RunAsync("Changing the overnight setting", async () => {
            var current = Hangars.FirstOrDefault(h => h.AircraftId == aircraftId)?.Overnight
                ?? HangarOvernight.Never;
            var next = current switch {
                HangarOvernight.Never => HangarOvernight.Freezing,
                HangarOvernight.Freezing => HangarOvernight.Always,
                _ => HangarOvernight.Never,
            };
            await facilities.SetHangarOvernightAsync(aircraftId, next);
        });
    }

    /// <summary>
    /// Any value other than the two named cases reads "never", matching the default used by the
    /// overnight cycle.
    /// </summary>
    internal static string OvernightText(HangarOvernight o) => o switch {
        HangarOvernight.Freezing => "Overnight: when freezing",
        HangarOvernight.Always => "Overnight: always",
        _ => "Overnight: never",
    };

    /// <summary>
    /// Rents a monthly hangar for the chosen aircraft at the looked-up airport and the FBO picked
    /// in Offers. With no aircraft chosen nothing happens. The dialog shows the airport trimmed and
    /// upper-cased, while the service receives Airport as typed.
    /// </summary>
    [RelayCommand]
    private async Task RentHangarHereAsync(string fboId) {
        await RunAsync("Renting the hangar", async () => {
            var aircraft = HangarFor;
            var offer = Offers.FirstOrDefault(o => o.FboId == fboId);
            if (aircraft is null
                || !Confirm($"Rent a monthly hangar for {aircraft.Registration} at {Airport.Trim().ToUpperInvariant()}, {offer?.Name}, for {offer?.Hangar}?"))
                return;
            var issues = await facilities.RentHangarAtAsync(aircraft.Id, Airport, fboId);
            Status = issues.Count == 0 ? "Hangar rented; the first month is in the ledger." : string.Join(" ", issues);
            if (issues.Count == 0) toasts.Show("Hangar rented", $"{aircraft.Registration} is sheltered there whenever it's parked there.");
        });
    }

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _airport = "";
    [ObservableProperty] private bool _showAirport;
    [ObservableProperty] private string _airportText = "";
    [ObservableProperty] private bool _canOpen;
    [ObservableProperty] private string _openText = "";
    [ObservableProperty] private string _newName = "";
    /// <summary>
    /// Holds -1 until the first load and whenever the ledger can't be read. ShortOf checks for it,
    /// and the affordability flags compare prices against it.
    /// </summary>
    private decimal _cash = -1;

    /// <summary>
    /// Any failure of the whole load is logged as an error and shown in Status; the page keeps
    /// whatever rows it already had.
    /// </summary>
    public override async Task OnNavigatedToAsync() {
        try { await LoadAsync(); }
        catch (Exception ex) {
            logger.LogError(ex, "Loading facilities failed");
            Status = "Couldn't load facilities: " + ex.Message;
        }
    }

    /// <summary>The company's cash, read alongside the pages; -1 where it
    /// couldn't be read.</summary>
    private async Task<decimal> CashAsync() {
        try { return await ledger.BalanceAsync(); }
        catch (Exception ex) {
            // Failure is logged and turned into -1, so CashAsync never throws and the load goes on
            // without the cash.
            logger.LogDebug(ex, "The cash couldn't be read; every purchase stays offered");
            return -1;
        }
    }

    /// <summary>
    /// Returns the line about the company's cash, or nothing when the cash couldn't be read.
    /// Callers put the price text in front of it.
    /// </summary>
    private string ShortOf(decimal price) => _cash == -1 ? ""
        : "The company has " + Usd(_cash) + " in cash.";

    private async Task LoadAsync() {
        // All four reads start before the first await so they run together. Cash is awaited first,
        // and it can't fail here because CashAsync catches its own errors.
        Task<decimal> cashRead = CashAsync();
        var hangarsRead = facilities.HangarsAsync();
        var ownedRead = facilities.OwnedAsync();
        var arrivalsRead = facilities.ArrivalsAsync();
        Observe(hangarsRead, ownedRead, arrivalsRead);
        _cash = await cashRead;
        // A failure reading hangars or owned FBOs propagates to the caller's catch, leaving the
        // collections untouched. Only the arrivals read is allowed to fail, and then every row
        // shows no arrivals.
        var hangars = await hangarsRead;
        var owned = await ownedRead;
        var arrivals = (IReadOnlyList<FboArrivalStats>)[];
        try { arrivals = await arrivalsRead; }
        catch (Exception ex) {
            logger.LogDebug(ex, "The FBOs' arrivals couldn't be read (a server from before them)");
        }

        Hangars.Clear();
        HangarAircraft.Clear();
        foreach (var h in hangars) {
            var parked = h.ParkedFboName is { } n ? $"{h.AirportIcao}, {n}" : h.AirportIcao;
            // Shown only with hangar nights on. A booked night shows its rent, or "free under your
            // contract". Otherwise the line is blank when the aircraft is in flight, is in the
            // company's FBO hangar, isn't at an FBO, or already has a monthly rental at this
            // airport. Failing those, it offers the nightly rent, or a free night when NightFree
            // is "Contract".
            var tonight = options.HangarNights.Enabled
                ? h.Tonight is { } t
                    ? $"Hangar tonight at {t.AirportIcao}: {(t.NightlyRent > 0
                        ? Usd(t.NightlyRent) + " a night" : "free under your contract")}, until it leaves"
                    : h.InFlight || h.ShelteredByFbo || h.ParkedFboId is null || h.Current?.AirportIcao == h.AirportIcao
                        ? ""
                        : h.NightlyRent > 0 ? $"Tonight at {parked}: {Usd(h.NightlyRent)} a night"
                        : h.NightFree == "Contract" ? $"Tonight at {parked}: free under your contract" : ""
                : "";
            // The status prefers the company's own FBO hangar, then a monthly rental with its next
            // pay day and a note when the aircraft is elsewhere, then a booked night, and
            // otherwise "Parked outside". A monthly spot is offered only when the aircraft isn't
            // FBO-sheltered, has no rental here and the rent is above zero. A night can be booked
            // only when the tonight line has text and nothing is booked yet.
            Hangars.Add(new HangarRow(h.AircraftId, h.Current?.Id, h.Registration,
                h.ShelteredByFbo ? $"In your FBO's hangar at {h.AirportIcao}"
                : h.Current is { } r ? $"Hangar at {r.AirportIcao}, {Usd(r.MonthlyRent)}/month, next {r.NextPayUtc:MMM d}"
                    + (r.AirportIcao == h.AirportIcao ? "" : $" (it's at {h.AirportIcao} now)")
                : h.Tonight is not null ? $"In the hangar at {h.AirportIcao} tonight" : "Parked outside",
                $"Rent a spot at {parked}: {Usd(h.MonthlyRent)}/month",
                !h.ShelteredByFbo && h.Current?.AirportIcao != h.AirportIcao && h.MonthlyRent > 0,
                h.Current is not null,
                tonight,
                tonight.Length > 0 && h.Tonight is null,
                options.HangarNights.Enabled ? h.Tonight?.Id : null,
                h.Overnight,
                options.HangarNights.Enabled ? OvernightText(h.Overnight) : ""));
            HangarAircraft.Add(new HangarAircraftChoice(h.AircraftId, h.Registration));
        }
        // Keeps the chosen aircraft across reloads while it is still listed, and otherwise falls
        // back to the first one, or null when there are none. Assigning it fires
        // OnHangarForChanged, which reloads the airport's offers.
        if (HangarFor is null || HangarAircraft.All(a => a.Id != HangarFor.Id))
            HangarFor = HangarAircraft.FirstOrDefault();
        await LoadContractsAsync();
        Owned.Clear();
        // Each owned FBO row carries its price, share, income, sale value, score text, offerings,
        // arrivals, based operators, cells and score bars. Score bars multiply a 0–5 score by 20,
        // so a 3.5 fills 70.
        foreach (var o in owned) {
            // An offering's upgrade or downgrade texts exist only when that step exists. An
            // offering counts as affordable when there is no upgrade or the upgrade's upfront
            // price is within the cash; otherwise its text states the price and the cash. The
            // closing summary joins RisingWords and Stretch, trims the leading separator,
            // capitalises the first letter and adds a full stop, for example "Overall rising to
            // 4.2 by …".
            Owned.Add(new OwnedFboRow(o.Fbo.Id, o.Fbo.Name + " at " + o.Fbo.AirportIcao,
            $"Jet A {o.JetA.ToString("C2", Formats.Usd)} ({(o.Fbo.PriceAdjust >= 0 ? "+" : "")}{o.Fbo.PriceAdjust:0.00} vs market) · {o.Share:P0} of visits · running costs {Usd(o.Fbo.MonthlyCost)}/month",
            Usd(o.DailyIncome) + "/day now · " + Usd(o.Fbo.AccruedIncome) + " this month so far",
            "Sells for " + Usd(o.Value),
            o.Fbo.PriceAdjust,
            ScoresText(o.Scores) + Rising(o.RisingTo, o.RisingUntilUtc) + Stretch(o.Load),
            (o.Offerings ?? []).Select(v => new FboOfferingRow(o.Fbo.Id, o.Fbo.Name + " at " + o.Fbo.AirportIcao,
                v.Key, v.Name, v.Level, v.At,
                v.Up is null ? null : $"{v.Up}: {Usd(v.UpUpfront)} now, {Monthly(v.UpMonthly)}",
                v.Down is null ? null : v.Down + ": " + Monthly(v.DownMonthly),
                v.Up ?? "", v.Up is null ? "" : Usd(v.UpUpfront),
                v.Up is null ? "" : Monthly(v.UpMonthly).Replace("/month", "/mo", StringComparison.Ordinal),
                v.Down ?? "", v.Down is null ? "" : Monthly(v.DownMonthly),
                v.Up is null || v.UpUpfront <= _cash,
                v.Up is null ? "" : v.UpUpfront <= _cash
                    ? $"{v.Up}: {Usd(v.UpUpfront)} now, {Monthly(v.UpMonthly)}"
                    : $"{v.Up} costs {Usd(v.UpUpfront)} now. {ShortOf(v.UpUpfront)}"))
                .ToList(),
            ArrivalsText(arrivals.FirstOrDefault(a => a.OwnedFboId == o.Fbo.Id)),
            (o.Based ?? []).Select(b => b.Name + " · " + b.Aircraft + " aircraft · " + Usd(b.Monthly)
                + " a month in contract fuel and hangar rent"
                + (b.SinceUtc is { } since ? " · since " + Dates.Short(since) : "")).ToList(),
            Cells(o, arrivals.FirstOrDefault(a => a.OwnedFboId == o.Fbo.Id)),
            o.Scores is { } s ? [
                new FboScoreBar("Line service", $"{s.LineService:0.0}", s.LineService * 20),
                new FboScoreBar("Passengers", $"{s.PassengerAmenities:0.0}", s.PassengerAmenities * 20),
                new FboScoreBar("Pilots", $"{s.PilotAmenities:0.0}", s.PilotAmenities * 20),
                new FboScoreBar("Facilities", $"{s.Facilities:0.0}", s.Facilities * 20),
                new FboScoreBar("CSRs", $"{s.Csrs:0.0}", s.Csrs * 20),
                new FboScoreBar("Overall", $"{s.Overall:0.0}", s.Overall * 20, IsOverall: true),
            ] : [],
            o.JetA.ToString("C2", Formats.Usd),
            (RisingWords(o.RisingTo, o.RisingUntilUtc) + Stretch(o.Load)).TrimStart(',', ' ', '·') is { Length: > 0 } x
                ? char.ToUpperInvariant(x[0]) + x[1..] + "." : "",
            o.Fbo.Name, o.Fbo.AirportIcao));
        }
        // Both empty texts are computed from collections that were just rebuilt, so they are
        // raised here.
        OnPropertyChanged(nameof(HangarsEmpty));
        OnPropertyChanged(nameof(OwnedEmpty));

        // Counts aircraft in the company's FBO hangar or with a monthly rental; a booked night
        // alone doesn't count.
        var sheltered = hangars.Count(h => h.ShelteredByFbo || h.Current is not null);
        var stats = new List<Stat>();
        // The earnings and running-cost stats appear only when at least one FBO is owned. "Under a
        // roof" appears only when there are aircraft, for example "2 of 3", or "every aircraft"
        // when all are sheltered.
        if (owned.Count > 0) {
            stats.Add(new Stat("Earns", Usd(owned.Sum(o => o.DailyIncome)) + "/day",
                Usd(owned.Sum(o => o.Fbo.AccruedIncome)) + " this month"));
            stats.Add(new Stat("Running costs", Usd(owned.Sum(o => o.Fbo.MonthlyCost)) + "/mo",
                "staff, rent and upkeep"));
        }
        if (hangars.Count > 0)
            stats.Add(new Stat("Under a roof", $"{sheltered} of {hangars.Count}",
                sheltered == hangars.Count ? "every aircraft" : "aircraft in a hangar"));
        // The header names the single FBO and its share of visits when exactly one is owned, gives
        // a count and a list when several are owned, and points to buying or opening one when none
        // is.
        Sky = new PageSky(
            owned.Count switch {
                0 => "No FBO of your own yet",
                1 => owned[0].Fbo.Name,
                _ => $"{owned.Count} FBOs of your own",
            },
            owned.Count switch {
                0 => "Buy one, or open your own at any airport, from an airport's FBOs below.",
                1 => $"Your FBO at {owned[0].Fbo.AirportIcao}, with {owned[0].Share.ToString("P0", Formats.Usd)} of the airport's visits",
                _ => string.Join(" · ", owned.Select(o => o.Fbo.Name + " at " + o.Fbo.AirportIcao)),
            }, stats);
        // The globe marks only the first owned FBO's airport, and nothing when none is owned.
        EarthPlace = owned.Count > 0 ? new EarthPlace(owned[0].Fbo.AirportIcao, "Your FBO", true) : null;

        // Land on the first aircraft's airport, or its FBOs, without being asked.
        if (Airport.Trim().Length == 0 && hangars.FirstOrDefault()?.AirportIcao is { Length: >= 3 } first)
            Airport = first;
        else if (Airport.Trim().Length >= 3) await LoadAirportAsync();
    }

    /// <summary>
    /// Hangar quotes depend on the chosen aircraft, so a new choice reloads the airport. Clearing
    /// the choice reloads nothing.
    /// </summary>
    async partial void OnHangarForChanged(HangarAircraftChoice? value) {
        if (value is not null && Airport.Trim().Length >= 3) await LoadAirportAsync();
    }

    /// <summary>
    /// Fires on every edit of the box. Under three trimmed characters nothing is fetched and the
    /// previous offers stay.
    /// </summary>
    async partial void OnAirportChanged(string value) {
        if (value.Trim().Length >= 3) await LoadAirportAsync();
    }

    /// <summary>
    /// Captures the airport asked for, so a reply can be compared with the box once the awaits
    /// return.
    /// </summary>
    private async Task LoadAirportAsync() {
        var asked = Airport;
        try {
            var fbos = await facilities.AirportAsync(asked);
            // What renting a hangar costs at each of its FBOs, for the aircraft
            // being sheltered there.
            var quotes = (IReadOnlyList<BelveRo.Data.HangarQuote>)[];
            // Quotes are read only when an aircraft is chosen. A failed quote read is logged and
            // ignored, so the FBO list still shows, just without hangar prices.
            if (HangarFor is { } aircraft) {
                try { quotes = await facilities.HangarQuotesAsync(aircraft.Id, asked); }
                catch (Exception ex) { logger.LogDebug(ex, "Hangar prices at {Icao} couldn't be read", asked); }
            }

            if (asked != Airport) return;     // they typed on while it was fetched
            Offers.Clear();
            // Names are tagged "(yours)" or with the owner's name. The price and buy offer appear
            // only for unowned FBOs, and buying is enabled when the price is within the cash. The
            // hangar column shows the monthly price and allows renting only for another party's
            // FBO with rent above zero; the company's own reads "free, yours".
            foreach (var f in fbos.Fbos) {
                var quote = quotes.FirstOrDefault(h => h.FboId == f.FboId);
                Offers.Add(new FboOfferRow(
                    f.FboId, f.Name + (f.Owned ? " (yours)" : f.OwnerName is { } owner ? $" ({owner}'s)" : ""),
                    $"Jet A {f.JetA.ToString("C2", Formats.Usd)}",
                    $"{f.Share:P0} of visits",
                    "about " + Usd(f.YearlyProfit) + "/year",
                    f.Owned || f.OwnerName is not null ? "" : Usd(f.Price),
                    !f.Owned && f.OwnerName is null, f.Scores is { } fs ? fs.Overall.ToString("0.0", Formats.Usd) + " of 5" : "",
                    f.Price <= _cash,
                    f.Price <= _cash ? $"Buy {f.Name} (plus the first month's running costs)"
                        : $"It costs {Usd(f.Price)}. {ShortOf(f.Price)}",
                    quote is not null && !quote.Own && quote.Monthly > 0 ? $"{Usd(quote.Monthly)}/mo" : quote?.Own == true ? "free, yours" : "",
                    quote is not null && !quote.Own && quote.Monthly > 0));
            }
            // An empty airport name means the lookup found no such airport, and the ICAO is echoed
            // with that message.
            AirportText = fbos.Name.Length > 0
                ? $"{fbos.Icao} {fbos.Name} · {Formats.Words(fbos.Tier.ToString())} airport · {fbos.Fbos.Count} " +
                  $"FBO{(fbos.Fbos.Count == 1 ? "" : "s")} · fuel costs {fbos.CostBasis.ToString("C2", Formats.Usd)}/gal wholesale · running costs {Usd(fbos.MonthlyCost)}/month"
                : fbos.Icao + " isn't in the airport database.";
            CanOpen = fbos.CanOpen;
            OpenText = fbos.CanOpen ? "Open a new FBO here for " + Usd(fbos.OpenCost) : "No room for another FBO here.";
        } catch (Exception ex) {
            logger.LogWarning(ex, "FBO lookup failed");
            Status = "Couldn't look up that airport's FBOs: " + ex.Message;
        }
    }

    /// <summary>
    /// Rents a monthly spot where the aircraft is parked, without a dialog; the row only offers
    /// this when a rent is quoted.
    /// </summary>
    [RelayCommand]
    private async Task RentAsync(Guid aircraftId) {
        await RunAsync("Renting the hangar", async () => {
            var issues = await facilities.RentHangarAsync(aircraftId);
            Status = issues.Count == 0 ? "Hangar rented; the first month is in the ledger." : string.Join(" ", issues);
            if (issues.Count == 0) toasts.Show("Hangar rented", "The first month is in the ledger.");
        });
    }

    /// <summary>
    /// The service returns no issue list, so the success text shows whenever the call completes; a
    /// failure goes through RunAsync's catch.
    /// </summary>
    [RelayCommand]
    private async Task EndHangarAsync(Guid rentalId) {
        await RunAsync("Giving up the hangar", async () => {
            await facilities.EndHangarAsync(rentalId);
            Status = "Hangar given up (the month already paid isn't refunded).";
            toasts.Show("Hangar given up", "");
        });
    }

    /// <summary>
    /// ProblemAsync is checked before the dialog, with the FBO id and no name when buying. A
    /// non-null reason goes to Status and stops the purchase.
    /// </summary>
    [RelayCommand]
    private async Task BuyAsync(string fboId) {
        await RunAsync("Buying the FBO", async () => {
            var offer = Offers.FirstOrDefault(o => o.FboId == fboId);
            if (offer is null) return;
            var problem = await facilities.ProblemAsync(Airport, fboId, null);
            if (problem is not null) { Status = problem; return; }
            if (!Confirm($"Buy {offer.Name} for {offer.BuyPrice} (plus the first month's running costs)?"))
                return;
            var issues = await facilities.BuyAsync(Airport, fboId);
            Status = issues.Count == 0 ? $"{offer.Name} is yours." : string.Join(" ", issues);
            if (issues.Count == 0) toasts.Show($"{offer.Name} is yours", "Its running costs and fuel income run monthly.", typeof(LedgerPageViewModel), "Ledger");
        });
    }

    /// <summary>
    /// The same check, with a name and no FBO id when opening. NewName is cleared only on success,
    /// so a rejected name can be corrected.
    /// </summary>
    [RelayCommand]
    private async Task OpenAsync() {
        await RunAsync("Opening the FBO", async () => {
            var problem = await facilities.ProblemAsync(Airport, null, NewName);
            if (problem is not null) { Status = problem; return; }
            if (!Confirm($"{OpenText}, named \"{NewName.Trim()}\"?")) return;
            var issues = await facilities.OpenAsync(Airport, NewName);
            Status = issues.Count == 0 ? $"Opened {NewName.Trim()} at {Airport.Trim().ToUpperInvariant()}." : string.Join(" ", issues);
            if (issues.Count == 0) toasts.Show($"Opened {NewName.Trim()} at {Airport.Trim().ToUpperInvariant()}", "Set its fuel prices under Your FBOs.");
            if (issues.Count == 0) NewName = "";
        });
    }

    /// <summary>
    /// Adds 0.10 to the Jet A adjustment; for example +0.20 becomes +0.30.
    /// </summary>
    [RelayCommand]
    private Task PriceUpAsync(Guid id) => AdjustAsync(id, 0.10m);

    [RelayCommand]
    private Task PriceDownAsync(Guid id) => AdjustAsync(id, -0.10m);

    /// <summary>
    /// The new value comes from the row's loaded Adjust. RunAsync reloads after each change, so the
    /// next click starts from the stored value. An unknown id sends nothing.
    /// </summary>
    private async Task AdjustAsync(Guid id, decimal step) {
        await RunAsync("Setting the fuel price", async () => {
            var row = Owned.FirstOrDefault(o => o.Id == id);
            if (row is not null) await facilities.SetPriceAdjustAsync(id, row.Adjust + step);
        });
    }

    /// <summary>
    /// row.Value already reads "Sells for …", so the dialog asks, for example, "Sell X at KABC?
    /// Sells for $…".
    /// </summary>
    [RelayCommand]
    private async Task SellAsync(Guid id) {
        await RunAsync("Selling the FBO", async () => {
            var row = Owned.FirstOrDefault(o => o.Id == id);
            if (row is null || !Confirm($"Sell {row.Title}? {row.Value}.")) return;
            var issues = await facilities.SellAsync(id);
            Status = issues.Count == 0 ? "Sold " + row.Title + "." : string.Join(" ", issues);
            if (issues.Count == 0) toasts.Show("Sold " + row.Title, "", typeof(LedgerPageViewModel), "Ledger");
        });
    }

    /// <summary>
    /// Runs the action and then a full reload, logging any exception from either and showing
    /// "&lt;what&gt; failed: &lt;message&gt;". A declined dialog returns normally, so the page
    /// reloads then too.
    /// </summary>
    private async Task RunAsync(string what, Func<Task> action) {
        try {
            await action();
            await LoadAsync();
        } catch (Exception ex) {
            logger.LogError(ex, "{What} failed", what);
            Status = what + " failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Cells for an owned FBO. A zero adjustment reads "the market's price", and others are signed,
    /// as in "+0.30 vs the market". The arrivals cell is added only when stats exist for this FBO.
    /// </summary>
    private static List<FboCell> Cells(OwnedFboView o, FboArrivalStats? a) {
        var adjust = o.Fbo.PriceAdjust;
        var cells = new List<FboCell> {
            new("Jet A", o.JetA.ToString("C2", Formats.Usd),
                adjust == 0 ? "the market's price" : $"{adjust:+0.00;-0.00} vs the market", ""),
            new("Share of visits", $"{o.Share:P0}", "of the airport's", ""),
            new("Earns", Usd(o.DailyIncome) + "/day", Usd(o.Fbo.AccruedIncome) + " this month", "Good"),
            new("Running costs", Usd(o.Fbo.MonthlyCost) + "/mo", "staff, rent and upkeep", ""),
            new("Sells for", Usd(o.Value), "at today's figures", ""),
        };
        if (a is not null) cells.Add(new("Arrivals today", $"{a.Today:N0}",
            $"{a.Month:N0} this month"
            + (a.BestDay is { } d ? $" · best {a.Best:N0} on {Dates.Short(d.ToDateTime(TimeOnly.MinValue))}" : ""), ""));
        return cells;
    }

    /// <summary>The crew's load on a stretched FBO, said beside its scores.</summary>
    internal static string Stretch(double load) => load <= 1 ? ""
        : string.Format(Formats.Usd, " · crew stretched to {0:P0}", load);

    /// <summary>What a climbing score line is heading for, and by when.</summary>
    internal static string Rising(FboScores? to, DateTime? until) => to is not null && until is not null
        ? string.Format(Formats.Usd, " → {0:0.0} by {1:MMM d}", to.Overall, until) : "";

    /// <summary>
    /// Same condition as Rising, but worded for the summary sentence, where its leading separator
    /// is trimmed away.
    /// </summary>
    internal static string RisingWords(FboScores? to, DateTime? until) => to is not null && until is not null
        ? string.Format(Formats.Usd, " · overall rising to {0:0.0} by {1:MMM d}", to.Overall, until) : "";

    /// <summary>
    /// Empty when there are no scores; otherwise all six scores to one decimal.
    /// </summary>
    internal static string ScoresText(FboScores? s) => s is null ? ""
        : string.Format(Formats.Usd,
            "Line {0:0.0} · passengers {1:0.0} · pilots {2:0.0} · facilities {3:0.0} · CSRs {4:0.0} · overall {5:0.0}",
            s.LineService, s.PassengerAmenities, s.PilotAmenities, s.Facilities, s.Csrs, s.Overall);

    /// <summary>
    /// Zero reads "no change a month". Otherwise a "+" or a Unicode minus comes before the absolute
    /// amount, so −40 becomes "−" followed by Usd(40) and "/month".
    /// </summary>
    private static string Monthly(decimal change) => change == 0 ? "no change a month"
        : (change > 0 ? "+" : "−") + Usd(Math.Abs(change)) + "/month";

    /// <summary>
    /// Asks for one level above the current one; UpText is null when no upgrade exists.
    /// </summary>
    [RelayCommand]
    private Task OfferingUpAsync(FboOfferingRow row) => SetOfferingAsync(row, row.At + 1, row.UpText);

    [RelayCommand]
    private Task OfferingDownAsync(FboOfferingRow row) => SetOfferingAsync(row, row.At - 1, row.DownText);

    /// <summary>
    /// A null text means that step doesn't exist, so it returns before the dialog. The status and
    /// toast keep only the text before the first colon, which is the level name, because the up and
    /// down texts are built as "level: price".
    /// </summary>
    private async Task SetOfferingAsync(FboOfferingRow row, int level, string? what) {
        await RunAsync("Changing the FBO", async () => {
            if (what is null || !Confirm($"{row.Fbo}, {row.Name.ToLowerInvariant()}: {what}?")) return;
            var issues = await facilities.SetOfferingAsync(row.FboId, row.Key, level);
            Status = issues.Count == 0
                ? $"{row.Fbo}: {row.Name.ToLowerInvariant()} now {what.Split(':')[0]}."
                : string.Join(" ", issues);
            if (issues.Count == 0) toasts.Show(row.Name + ": " + what.Split(':')[0], row.Fbo, typeof(LedgerPageViewModel), "Ledger");
        });
    }

    /// <summary>
    /// Asks before acting: renting a hangar or buying an FBO is a monthly
    /// commitment.
    /// </summary>
    private static bool Confirm(string text) =>
        BelveRo.App.Dialogs.AppDialog.Confirm(text);

    /// <summary>
    /// All money on the page is formatted through Core.Economy.Usd.Text.
    /// </summary>
    private static string Usd(decimal v) => Core.Economy.Usd.Text(v);

    /// <summary>How the arrivals line reads, or nothing where they couldn't
    /// be read.</summary>
    internal static string ArrivalsText(Data.FboArrivalStats? a) => a is null ? ""
        : $"Arrivals today: {a.Today:N0}" + (a.Today > 0
            ? $" ({a.TodayPlayers:N0} from players, {a.TodayNpc:N0} from NPC operators)" : "")
        + $" · this month: {a.Month:N0}"
        + (a.BestDay is { } d ? $" · best day: {a.Best:N0} on {d.ToString("ddd d MMM", System.Globalization.CultureInfo.InvariantCulture)}" : "");
}
