/*
 * Drives the aircraft models page across four tabs. A one-shot scan of the loaded aircraft is
 * summarised by the model service and can then be sent with a claimed type and a note. The
 * catalogue tab lists the known types, the submissions tab lists the player's own, and an
 * admin-only tab holds the review queue. Every visit and tab change goes through LoadTabAsync,
 * which builds the type menu once and then loads only the open tab. Selecting a queue row loads
 * its detail and pre-fills the review fields, which the approve, reject, undo and add-type
 * commands then read through one shared ReviewAsync wrapper. Failures are caught and shown as page
 * text instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Pages;

/// <summary>
/// The sim models page. Most pilots scan: one read of the aircraft loaded in MSFS 2024, safe in flight, shown line
/// by line and sent to be matched to a type, with what they say it is and a note. Their own submissions are listed
/// with where each stands. The catalogue lists the types Charter Inc knows and the sim models recorded for them.
/// An admin also reviews the queue here (approve, reject, undo, match a title seen in flights) and adds a type
/// with its sourced figures.
/// </summary>
public sealed partial class SimModelsPageViewModel : PageViewModel
{
    private readonly IModelService models;
    private readonly ICharterBoardService board;
    private readonly SimConnectManager sim;
    private readonly ToastService toasts;
    private readonly ILogger<SimModelsPageViewModel> logger;

    /// <summary>
    /// Both the first entry of the type menu and the marker for no claimed type: every command that
    /// sends a type turns it into null before calling the service.
    /// </summary>
    public const string NoType = "A type Charter Inc doesn't have";

    public SimModelsPageViewModel(IModelService models, ICharterBoardService board, SimConnectManager sim, ToastService toasts,
        ILogger<SimModelsPageViewModel> logger)
    {
        this.models = models;
        this.board = board;
        this.sim = sim;
        this.toasts = toasts;
        this.logger = logger;
    }

    public override string Title => "Sim models";
    public override string Section => "Aircraft";
    public override string Icon => "IconAirplane";
    public override string Subtitle => "Scan the aircraft in MSFS 2024, send it to be matched, and see the models Charter Inc knows";
    public override string Placeholder => "";

    // What an admin sees: the player's rules, then theirs.
    private static readonly Rule[] PlayerRules = new[]
    {
        new Rule("Scan", "One read of the aircraft loaded in MSFS 2024, safe in flight."),
        new Rule("It sends", "Its title, livery, ATC words, package folder, weights and fuel. Never your drive or Windows profile."),
        new Rule("Review", "An admin approves every match before it counts."),
        new Rule("A new livery", "A flight carries its livery's title alone: one nobody has sent logs as the booked type until it's sent."),
    };

    /// <summary>
    /// Never shown on their own: HowItWorks appends them after PlayerRules only while IsAdmin is
    /// set.
    /// </summary>
    private static readonly Rule[] AdminRules = new[]
    {
        new Rule("Every livery", "Matched with the package's other scans waiting here, titles and all."),
        new Rule("A new type", "Live once its minimum crew, seats, range, cruise, MTOW, usable fuel and used value are sourced. Until then, research pending."),
        new Rule("Its figures", "Costs by the class estimate. A sim figure needs two companies' scans to agree, or an admin's own scan."),
        new Rule("Add-on figures", "The add-on's own published documentation, never a value read from the sim."),
    };

    /// <summary>
    /// Holds one of the four view names OpenView accepts; any change, from code or from the view,
    /// starts a load of that tab.
    /// </summary>
    [ObservableProperty] private string _tab = "Scan";
    [ObservableProperty] private bool _isAdmin;
    [ObservableProperty] private string _message = "";

    /// <summary>
    /// The load is started and not awaited, so the setter returns at once; LoadTabAsync catches its
    /// own exceptions, so a failed load ends up in Message.
    /// </summary>
    partial void OnTabChanged(string value) => _ = LoadTabAsync();

    /// <summary>
    /// HowItWorks is computed from IsAdmin and has no stored value, so its change has to be raised
    /// by hand here.
    /// </summary>
    partial void OnIsAdminChanged(bool value) => OnPropertyChanged(nameof(HowItWorks));

    public override RuleList HowItWorks =>
        new(IsAdmin ? PlayerRules.Concat(AdminRules) : PlayerRules);

    public override void OpenView(string view)
    {
        // Any other name is ignored and the tab stays as it is. Review is taken even for a
        // non-admin, but LoadTabAsync then loads nothing for it.
        if (view is "Scan" or "Catalogue" or "Submissions" or "Review") Tab = view;
    }

    public override async Task OnNavigatedToAsync()
    {
        // Reloaded on each visit so the tab set follows a settings change without a restart. A non-admin who'd been
        // on the review tab is moved to scanning.
        IsAdmin = PlayerSettings.Load().DeveloperTools;
        if (Tab == "Review" && !IsAdmin) Tab = "Scan";
        // This explicit load refreshes a tab that stayed the same, since OnTabChanged runs only
        // when Tab actually changes value.
        await LoadTabAsync();
    }

    /// <summary>Every type's name, by class then name: the "what is it?" menu.</summary>
    public ObservableCollection<string> TypeChoices { get; } = new();

    /// <summary>
    /// Types as the board service returns them. An empty dictionary means not read yet, so
    /// LoadTabAsync asks again on every call until it gets at least one type.
    /// </summary>
    private IReadOnlyDictionary<string, AircraftType> _types = new Dictionary<string, AircraftType>();

    /// <summary>The type menu, read once, then whichever tab is open; failures are said on the page.</summary>
    private async Task LoadTabAsync()
    {
        try
        {
            if (_types.Count == 0)
            {
                _types = await board.TypesAsync();
                TypeChoices.Clear();
                TypeChoices.Add(NoType);
                // Sorted by class, then by name with ordinal comparison, so the order doesn't
                // depend on the current culture; NoType is added before the loop so it stays on
                // top.
                foreach (var type in _types.Values.OrderBy(t => t.Class).ThenBy(t => t.JetCardName, StringComparer.Ordinal))
                    TypeChoices.Add(type.JetCardName);
            }

            // Scan has no case: its content comes only from ScanAsync, so opening it loads nothing
            // but the type menu.
            switch (Tab)
            {
                case "Catalogue": await LoadCatalogueAsync(); break;
                case "Submissions": await LoadMineAsync(); break;
                case "Review": if (IsAdmin) await LoadQueueAsync(); break;
            }

            // Cleared only after a successful load, so an earlier error stays on the page until
            // some later load succeeds.
            Message = "";
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The sim models page couldn't be read");
            Message = "Couldn't read the models: " + ex.Message;
        }
    }

    // --- Scan --------------------------------------------------------------------------------------------------

    /// <summary>What the last scan read, line by line. Empty until one's been read in this app run.</summary>
    public ObservableCollection<ModelFact> ScanFacts { get; } = new();

    /// <summary>
    /// The last scan read, kept for SendAsync. It is set only after the server summary has come
    /// back and is cleared on failure, so Send never sends a scan whose summary wasn't shown.
    /// </summary>
    private ModelScan? _scan;

    [ObservableProperty] private string _scanVerdict = "Load an aircraft in a flight in MSFS 2024, then scan it.";
    [ObservableProperty] private string _claim = NoType;
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private bool _canSend;

    /// <summary>
    /// Starts with a space because Verdict appends it to a sentence.
    /// </summary>
    private const string NotTaking = " Scans aren't taken for now.";

    /// <summary>One read, on the player's order, then the server's summary of what it matches.</summary>
    [RelayCommand]
    private async Task ScanAsync()
    {
        try
        {
            ScanVerdict = "Reading the aircraft in the sim…";
            // The sim read comes first and the summary second; if either throws, the catch leaves
            // CanSend false and drops _scan.
            var scan = await ModelScanner.ScanAsync(sim, logger);
            var summary = await models.ScanSummaryAsync(scan);
            _scan = scan;

            ScanFacts.Clear();
            foreach (var (name, value) in Facts(scan)) ScanFacts.Add(new ModelFact(name, value));

            ScanVerdict = Verdict(summary);
            // The claim starts on the server's match, or on NoType when there is none, so sending
            // without touching it sends that match as the claim.
            Claim = summary.TypeName ?? NoType;
            // Sending is offered only while scans are taken, no problems are reported, no
            // submission for this model is still open, and the match wasn't made by title, which
            // Verdict reports as known or as an admin's to match.
            CanSend = summary.Enabled && summary.Problems.Count == 0 && summary.Open == null
                && summary.Rule != ModelMatchRule.TitleAlias;
        }
        catch (Exception ex)
        {
            logger.LogInformation("The model scan failed: {Reason}", ex.Message);
            var message = "The aircraft couldn't be read: " + ex.Message;
            ScanVerdict = message;
            CanSend = false;
            _scan = null;
        }
    }

    /// <summary>
    /// Picks one sentence in a fixed order: problems, then an open submission, then the match rule
    /// and type, and finally the unknown case. A null summary falls through to the unknown wording
    /// with scans treated as taken. Example: a Livery match to type X while flights resolve to
    /// anything else gives the package sentence, followed by the send hint or NotTaking depending
    /// on Enabled.
    /// </summary>
    internal static string Verdict(ModelScanSummary s)
    {
        // Every problem is joined with single spaces and nothing else is said, in step with
        // CanSend being false whenever there are problems.
        if (s?.Problems is { Count: > 0 } problems) return string.Join(" ", problems);
        if (s?.Open is { } open)
            return "You sent this model on " + open.CreatedUtc.ToString("d MMM", CultureInfo.InvariantCulture) + "; it waits for an admin.";
        switch (s?.TypeName)
        {
            // s can't be null in these arms, because a non-null TypeName was read from it.
            case { } type when s!.Rule == ModelMatchRule.TitleAlias:
                // A title match whose flights resolve to the same type is fully known. Otherwise
                // the scans point one way and the title another, and FlightsTypeName names what
                // flights log as now, or the booked type when it is null.
                if (s.FlightsTypeName == type)
                    return "Charter Inc knows this model: the " + AircraftLabels.Name(type) + ".";
                return "Its scans are the " + AircraftLabels.Name(type) + ", not its title: it logs as "
                    + (s.FlightsTypeName is { } beneath ? "the " + AircraftLabels.Name(beneath) + "." : "the booked type.")
                    + " An admin can match it.";
            // A livery match needs this sentence only when flights log as something else; when
            // FlightsTypeName equals the type it falls to the general arm below.
            case { } type when s!.Rule == ModelMatchRule.PackageAlias && s.FlightsTypeName != type:
                return "Its package is the " + AircraftLabels.Name(type) + ", not this livery's title: it logs as the booked type."
                    + (s.Enabled ? " Send it: an admin matches it." : NotTaking);
            case { } type:
                return $"Matched to the {AircraftLabels.Name(type)} {ModelMatching.Describe(s!.Rule)}."
                    + (s.Enabled ? " Send it if that's right, or say what it is: an admin confirms it." : NotTaking);
            default:
                return s is null || s.Enabled
                    ? "Charter Inc doesn't know this model. Say what it is and send it: an admin answers."
                    : "Charter Inc doesn't know this model, and isn't taking scans for now.";
        }
    }

    /// <summary>The scan, line by line, as it'd be sent. Never the scanning machine's own paths.</summary>
    internal static IEnumerable<(string Name, string Value)> Facts(ModelScan s)
    {
        yield return ("Title", s.Title);
        if (s.LiveryName is { } livery) yield return ("Livery", livery);
        // The package name from the cfg path comes first; without one, the package source's enum
        // name is shown unless it is None, and only then not known.
        var package = ModelIdentity.Package(s.AircraftCfgPath) ?? (s.PackageSource != ModelPackageSource.Unknown ? s.PackageSource.ToString() : "not known");
        yield return ("Package", package);
        if (s.ManifestCreator is { } creator)
            yield return ("Studio", creator + (s.ManifestVersion is { } version ? ", version " + version : ""));
        // Shows none when no ICAO code can be taken from the ATC model words.
        yield return ("ICAO code", RatingRules.IcaoFromAtcModel(s.AtcModel) ?? "none");
        // The sim's engine type codes.
        var engines = s.Engines is { } count ? count + " " + (s.EngineType switch
        {
            0 => "piston", 1 => "jet", 5 => "turboprop", _ => "",
        }) : "none";
        // An unmapped engine code leaves a trailing space after the count, which Trim removes: 2
        // engines with code 5 give "2 turboprop", while 2 with code 3 give "2".
        yield return ("Engines", engines.Trim());
        yield return ("Empty weight", Number(s.EmptyWeightLb, "lb"));
        yield return ("Maximum gross weight", Number(s.MaxGrossWeightLb, "lb"));
        yield return ("Maximum zero-fuel weight", Number(s.MaxZeroFuelWeightLb, "lb"));
        // Usable fuel comes through ModelFigureRules.SimValue and not from a scan field, so this
        // line shows the same figure those rules read from the scan.
        yield return ("Usable fuel", Number(ModelFigureRules.SimValue(s, ModelFigure.FuelCapacityUsGal), "US gal"));
        if (s.DesignCruiseKt is { } cruise) yield return ("Design cruise", Number(cruise, "kt"));
    }

    /// <summary>
    /// Whole numbers with invariant thousands separators: 12500.4 with "lb" gives "12,500 lb", and
    /// null gives none.
    /// </summary>
    internal static string Number(double? v, string unit) => v is { } n
        ? n.ToString("N0", CultureInfo.InvariantCulture) + " " + unit
        : "none";

    /// <summary>Sends the scan in with the type it's said to be and the note, if any; a refusal is said on the page.</summary>
    [RelayCommand]
    private async Task SendAsync()
    {
        // There is nothing to send until a scan has succeeded; a failed scan also clears it.
        if (_scan is null) return;
        try
        {
            // NoType and a blank note both go as null, and the note is trimmed; Updates.Current is
            // passed along as it stands.
            var r = await models.SendAsync(_scan, Claim == NoType ? null : Claim,
                Note.Trim().Length == 0 ? null : Note.Trim(), Updates.Current);
            ScanVerdict = r.Message;
            // On a refusal the message is shown but the note and CanSend are kept, so the player
            // can change the claim and try again. On success, Send stays off on this page until
            // the next scan.
            if (r.Refusal is null)
            {
                CanSend = false;
                Note = "";
                // The toast carries this page's type and the Submissions view name, a name
                // OpenView accepts.
                toasts.Show("Model sent for review", r.Message, typeof(SimModelsPageViewModel), "Your submissions", "Submissions");
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The model couldn't be sent");
            ScanVerdict = "The model couldn't be sent: " + ex.Message;
        }
    }

    // --- Catalogue ----------------------------------------------------------------------------------------------

    public ObservableCollection<ModelCatalogueLine> Catalogue { get; } = new();

    private async Task LoadCatalogueAsync()
    {
        // Rows are fetched before the list is cleared, so a failed read leaves the old catalogue
        // on screen and the error in Message.
        var rows = await models.CatalogueAsync();
        Catalogue.Clear();
        foreach (var r in rows)
            Catalogue.Add(new ModelCatalogueLine(
                BelveRo.Core.Fleet.AircraftNames.Display(r.TypeName, r.Icao),
                ClassProfiles.DisplayName(r.Class),
                r.SimModelText.Length == 0 ? "Not recorded" : r.SimModelText,
                r.KnownModels.Count == 0 ? "" : string.Join("; ", r.KnownModels),
                r.Added ? new Chip("Added", "Accent") : null));
        // HeaderCount is shared by all tabs and holds whatever the last loaded tab set; scanning
        // never sets it.
        HeaderCount = $"{Catalogue.Count:N0} types";
    }

    // --- Your submissions ---------------------------------------------------------------------------------------

    public ObservableCollection<ModelSubmissionRow> Mine { get; } = new();

    [ObservableProperty] private EmptyState? _mineEmpty;

    private async Task LoadMineAsync()
    {
        var rows = await models.MineAsync();
        Mine.Clear();
        foreach (var l in rows) Mine.Add(Row(l));
        // The empty state carries its own command that switches to the Scan tab; it is null
        // whenever there is at least one row.
        MineEmpty = Mine.Count > 0 ? null : new EmptyState("IconAirplane",
            "Nothing sent yet: scan the aircraft on the Scan tab.", "Scan", new RelayCommand(() => Tab = "Scan"));
        HeaderCount = Mine.Count == 0 ? "" : $"{Mine.Count:N0} sent";
    }

    /// <summary>One submission as its row: whose model, which type it claimed, where it stands.</summary>
    internal static ModelSubmissionRow Row(ModelSubmissionLine l)
    {
        var claimed = l.ClaimedTypeName is { } type ? AircraftLabels.Name(type) : NoType;
        var beneath = l.LiveryOf is { } package ? "; another livery of a package matched to the " + AircraftLabels.Name(package) : "";
        return new ModelSubmissionRow(l.Id, l.CreatedUtc.ToString("d MMM HH:mm", CultureInfo.InvariantCulture) + "Z",
            l.Title, claimed + beneath, State(l), l.ReviewNote ?? "",
            l.SeenByCompanies > 1 ? $"seen by {l.SeenByCompanies} companies" : "");
    }

    /// <summary>
    /// Arms are tried top down, so Status wins over Decision: a rejected line shows as rejected
    /// whatever its decision, a folded (duplicate) line as a second look, and ResearchPending shows
    /// as research pending only when none of the arms above matched; an open line waits for review. The accepted arms read DecidedTypeName with !, so an accepted line must carry one.
    /// </summary>
    internal static Chip State(ModelSubmissionLine l) => (l.Status, l.Decision) switch
    {
        (ModelSubmissionStatus.Rejected, _) => new Chip(l.Spam ? "Rejected as spam" : "Not taken", "Bad"),
        (ModelSubmissionStatus.Duplicate, _) => new Chip("A second look", "Muted"),
        (ModelSubmissionStatus.Approved, ModelDecision.NotType) => new Chip("Not a " + AircraftLabels.Name(l.DecidedTypeName!), "Warn"),
        (ModelSubmissionStatus.Approved, ModelDecision.NewType) => new Chip("Added: " + AircraftLabels.Name(l.DecidedTypeName!), "Good"),
        (ModelSubmissionStatus.Approved, _) => new Chip("Matched: " + AircraftLabels.Name(l.DecidedTypeName!), "Good"),
        (_, ModelDecision.ResearchPending) => new Chip("Research pending", "Info"),
        _ => new Chip("Waiting for review", "Info"),
    };

    // --- Review (admin) -----------------------------------------------------------------------------------------

    public ObservableCollection<ModelSubmissionRow> Queue { get; } = new();
    public ObservableCollection<SeenModelLine> Seen { get; } = new();
    public ObservableCollection<ModelFact> DetailFacts { get; } = new();
    public ObservableCollection<ModelFigureChoice> Figures { get; } = new();

    [ObservableProperty] private ModelSubmissionRow? _selected;
    [ObservableProperty] private string _reviewMessage = "";

    private async Task LoadQueueAsync()
    {
        var lines = await models.QueueAsync(false);
        Queue.Clear();
        foreach (var l in lines) Queue.Add(Row(l));

        Seen.Clear();
        // Only titles not matched yet are listed, at most thirty, in the order the service returns
        // them.
        foreach (var s in (await models.SeenInFlightsAsync()).Where(s => !s.Matched).Take(30)) Seen.Add(new SeenModelLine(s));

        HeaderCount = $"{Queue.Count:N0} waiting";
        // Keeps the same submission selected across reloads while it is still queued; otherwise
        // the first row, or null for an empty queue. A changed value starts LoadDetailAsync.
        Selected = Queue.FirstOrDefault(q => q.Id == Selected?.Id) ?? Queue.FirstOrDefault();
    }

    /// <summary>
    /// Started without awaiting; LoadDetailAsync catches its own failures and reports them in
    /// ReviewMessage.
    /// </summary>
    partial void OnSelectedChanged(ModelSubmissionRow? value) => _ = LoadDetailAsync(value);

    private async Task LoadDetailAsync(ModelSubmissionRow? row)
    {
        // Cleared first, so a null row or a missing detail leaves the panel empty instead of
        // showing the previous submission.
        DetailFacts.Clear();
        Figures.Clear();
        if (row is null) return;
        try
        {
            var d = await models.DetailAsync(row.Id);
            if (d is null || !Equals(row, Selected)) return;
            foreach (var (name, value) in Facts(d.Scan)) DetailFacts.Add(new ModelFact(name, value));
            // Pluralised by hand: 1 gives "1 company" and 3 gives "3 companies".
            DetailFacts.Add(new ModelFact("Sent by", $"{d.Line.CompanyName}{(d.ByAdmin ? " (an admin's own scan)" : "")}, {d.Line.SeenByCompanies} compan{(d.Line.SeenByCompanies == 1 ? "y" : "ies")} in all"));
            DetailFacts.Add(new ModelFact("Resolves now", d.ResolvedNow is { } now ? AircraftLabels.Name(now) + " " + ModelMatching.Describe(d.RuleNow) : "to no type"));
            if (d.Note is { Length: > 0 } note) DetailFacts.Add(new ModelFact("Their note", note));
            foreach (var f in d.Figures) Figures.Add(new ModelFigureChoice(f));

            // Pre-fill the review from the submission as it stands.
            MatchTo = d.Line.ClaimedTypeName ?? NoType;
            NotType = false;
            WholePackage = false;
            CountsAsSimModel = false;
            // Names prefer the manifest title over the sim title. NewModelName also puts the
            // studio in front when the manifest names one: creator X with title Y gives "X Y".
            ModelName = d.Scan.ManifestTitle ?? d.Scan.Title;
            ReviewNote = "";
            Spam = false;
            HasPackage = d.Line.Package is not null;
            NewName = d.Scan.ManifestTitle ?? d.Scan.Title;
            NewModelName = d.Scan.ManifestCreator is { } c ? c + " " + (d.Scan.ManifestTitle ?? d.Scan.Title) : d.Scan.Title;
            NewIcao = RatingRules.IcaoFromAtcModel(d.Scan.AtcModel) ?? "";
            // Defaults to 2 engines when the scan has no count. SimEdition is not reset here, so
            // it keeps the last choice made.
            NewEngines = d.Scan.Engines?.ToString(CultureInfo.InvariantCulture) ?? "2";
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The submission couldn't be read");
            ReviewMessage = "The submission couldn't be read: " + ex.Message;
        }
    }

    /// <summary>
    /// Follows the enum's declared order. ClassOf maps a display word back and gives null for a
    /// word no class shows as, which AddTypeAsync treats as no class picked.
    /// </summary>
    public static IReadOnlyList<string> ClassWords { get; } = new List<string>(
        Enum.GetValues<AircraftClass>().Select(ClassProfiles.DisplayName));
    public IReadOnlyList<string> Classes => ClassWords;
    internal static AircraftClass? ClassOf(string word) => Enum.GetValues<AircraftClass>()
        .Where(c => ClassProfiles.DisplayName(c) == word).Select(c => (AircraftClass?)c).FirstOrDefault();
    /// <summary>
    /// These words must match EditionOf: any word it doesn't list, Add-on included, becomes
    /// SimModel.AddOn.
    /// </summary>
    public IReadOnlyList<string> Editions { get; } = new[] { "Add-on", "Standard", "Native", "Deluxe", "Premium Deluxe", "Aviator" };
    public IReadOnlyList<string> Powerplants { get; } = Enum.GetNames<Powerplant>();
    public IReadOnlyList<string> Kinds { get; } = ModelService.Kinds;
    /// <summary>
    /// Each input is keyed by its figure's name (a ModelFigure member's where it is one). AddTypeAsync looks every figure up with
    /// First, which throws if one it reads is missing here.
    /// </summary>
    public IReadOnlyList<ModelFigureInput> NewFigures { get; } = new[]
    {
        new ModelFigureInput("MinCrew", "Minimum crew"),
        new ModelFigureInput("MaxPax", "Most seats"),
        new ModelFigureInput("RangeNm", "Range (nm)"),
        new ModelFigureInput("MaxCruiseKtas", "Maximum cruise (KTAS)"),
        new ModelFigureInput("MtowLb", "MTOW (lb)"),
        new ModelFigureInput(nameof(ModelFigure.FuelCapacityUsGal), "Usable fuel (US gal)"),
        new ModelFigureInput("UsedValueUsd", "Used value (USD)"),
        new ModelFigureInput("CeilingFt", "Ceiling (ft)"),
        new ModelFigureInput("TakeoffFt", "Takeoff (ft)"),
        new ModelFigureInput("LandingFt", "Landing (ft)"),
        new ModelFigureInput(nameof(ModelFigure.BasicOperatingWeightLb), "BOW (lb)"),
        new ModelFigureInput(nameof(ModelFigure.MaxPayloadLb), "Maximum payload (lb)"),
        new ModelFigureInput(nameof(ModelFigure.MaxZeroFuelWeightLb), "MZFW (lb)"),
        new ModelFigureInput("FirstDeliveryYear", "First delivery (year)"),
        new ModelFigureInput("NewPriceMillionsUsd", "New price ($M)"),
    };

    /// <summary>
    /// Approves with no overrides: every optional value null or false and the AddOn edition.
    /// </summary>
    [RelayCommand]
    private Task ApproveAsIsAsync() => ReviewAsync(id => models.AcceptMatchAsync(id, new ModelApproval(
        null, false, false, false, SimModel.AddOn, null, null, null)));

    /// <summary>
    /// Reads the review fields as they stand: NoType and blank text go as null, and only the
    /// figures ticked and allowed to fill are sent, by field name.
    /// </summary>
    [RelayCommand]
    private Task ApproveWithChangesAsync() => ReviewAsync(id => models.AcceptMatchAsync(id, new ModelApproval(
        MatchTo == NoType ? null : MatchTo, NotType, WholePackage, CountsAsSimModel, EditionOf(SimEdition),
        ModelName.Trim().Length == 0 ? null : ModelName.Trim(),
        Figures.Where(f => f.Fill && f.CanFill).Select(f => f.Field).ToArray(),
        ReviewNote.Trim().Length == 0 ? null : ReviewNote.Trim())));

    /// <summary>
    /// The note is trimmed and sent even when it is empty.
    /// </summary>
    [RelayCommand]
    private Task RejectAsync() => ReviewAsync(id => models.RejectAsync(id, ReviewNote.Trim(), Spam));

    [RelayCommand]
    private Task UndoAsync() => ReviewAsync(id => models.UndoAsync(id));

    /// <summary>
    /// Acts on the row selected when it runs. On a refusal the queue is kept as it is so the admin
    /// can change the fields and retry; any warnings are appended to the message after a space.
    /// </summary>
    private async Task ReviewAsync(Func<Guid, Task<ModelReviewOutcome>> step)
    {
        if (Selected is null) return;
        try
        {
            var r = await step(Selected.Id);
            ReviewMessage = r.Message + (r.Warnings is { Count: > 0 } ? " " + string.Join(" ", r.Warnings) : "");
            if (r.Refusal is null) await LoadQueueAsync();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The review step failed");
            ReviewMessage = "The review step failed: " + ex.Message;
        }
    }

    private SimModel EditionOf(string word) => word switch
    {
        "Standard" => SimModel.Standard,
        "Native" => SimModel.Native,
        "Deluxe" => SimModel.Deluxe,
        "Premium Deluxe" => SimModel.PremiumDeluxe,
        "Aviator" => SimModel.Aviator,
        _ => SimModel.AddOn,
    };

    /// <summary>
    /// Review fields, pre-filled by LoadDetailAsync for each selected submission and read by the
    /// approve and reject commands.
    /// </summary>
    [ObservableProperty] private string _matchTo = NoType;
    [ObservableProperty] private bool _notType;
    [ObservableProperty] private bool _wholePackage;
    [ObservableProperty] private bool _countsAsSimModel;
    [ObservableProperty] private string _simEdition = "Add-on";
    [ObservableProperty] private string _modelName = "";
    [ObservableProperty] private string _reviewNote = "";
    [ObservableProperty] private bool _spam;
    [ObservableProperty] private bool _hasPackage;

    [RelayCommand]
    private async Task MatchSeenAsync(SeenModelLine? line)
    {
        // Needs a real type to be chosen: a null line, an empty choice or NoType does nothing.
        // Unlike the other review steps it doesn't depend on Selected.
        if (line?.MatchTo is not { Length: > 0 } type || type == NoType) return;
        try
        {
            // Matched with fixed options: false, the AddOn edition and null.
            var r = await models.AcceptTitleAsync(line.Title, type, false, SimModel.AddOn, null);
            ReviewMessage = r.Message + (r.Warnings is { Count: > 0 } ? " " + string.Join(" ", r.Warnings) : "");
            if (r.Refusal is null) await LoadQueueAsync();
        }
        catch (Exception ex)
        {
            ReviewMessage = "The title couldn't be matched: " + ex.Message;
        }
    }

    /// <summary>
    /// The new-type form, kept as text and parsed only when AddTypeAsync runs; LoadDetailAsync
    /// pre-fills the name, model name, ICAO and engines from the selected scan.
    /// </summary>
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newClass = DefaultClass;
    [ObservableProperty] private string _newIcao = "";
    [ObservableProperty] private string _newReference = "";
    [ObservableProperty] private string _newInProduction = "yes";
    [ObservableProperty] private string _newPowerplant = nameof(Powerplant.Jet);
    [ObservableProperty] private string _newEngines = "2";
    [ObservableProperty] private string _newTypeRating = "";
    [ObservableProperty] private string _newEdition = "Add-on";
    [ObservableProperty] private string _newModelName = "";
    [ObservableProperty] private string _newSources = "";
    [ObservableProperty] private string _newValueAge = "5";

    /// <summary>
    /// The form's starting class, kept as its display word so that ClassOf can map it back.
    /// </summary>
    internal static readonly string DefaultClass = ClassProfiles.DisplayName(AircraftClass.LightJet);

    [RelayCommand]
    private Task AddTypeAsync()
    {
        // Only the class is checked here; every other field goes to the service as typed, and the
        // service judges the draft.
        if (ClassOf(NewClass) is not { } cls)
        {
            ReviewMessage = "Pick the new type's class.";
            return Task.CompletedTask;
        }

        SourcedFigure Figure(string field) => NewFigures.First(f => f.Field == field).Figure;
        // Parsing falls back without a message: an unknown powerplant becomes Jet, unreadable
        // engines become 0 and an unreadable value age becomes 0. The age is read in the invariant
        // culture, so "5.5" parses but "5,5" does not. A blank reference takes the name.
        var draft = new NewTypeDraft(NewName.Trim(), cls, NewIcao.Trim(),
            NewReference.Trim().Length == 0 ? NewName.Trim() : NewReference.Trim(), NewInProduction.Trim(),
            Enum.TryParse<Powerplant>(NewPowerplant, out var pp) ? pp : Powerplant.Jet,
            int.TryParse(NewEngines, out var eng) ? eng : 0,
            NewTypeRating.Trim().Length == 0 ? null : NewTypeRating.Trim(),
            EditionOf(NewEdition), NewModelName.Trim(), NewSources.Trim(),
            Figure("MinCrew"), Figure("MaxPax"), Figure("RangeNm"),
            Figure("MaxCruiseKtas"), Figure("CeilingFt"), Figure("TakeoffFt"),
            Figure("LandingFt"), Figure("MtowLb"), Figure(nameof(ModelFigure.FuelCapacityUsGal)),
            Figure(nameof(ModelFigure.BasicOperatingWeightLb)), Figure(nameof(ModelFigure.MaxPayloadLb)),
            Figure(nameof(ModelFigure.MaxZeroFuelWeightLb)), Figure("FirstDeliveryYear"),
            Figure("NewPriceMillionsUsd"), Figure("UsedValueUsd"),
            double.TryParse(NewValueAge, NumberStyles.Float, CultureInfo.InvariantCulture, out var age) ? age : 0,
            ReviewNote.Trim().Length == 0 ? null : ReviewNote.Trim());

        // The draft is sent against the submission selected when ReviewAsync runs; with none
        // selected nothing is sent.
        return ReviewAsync(id => models.AddTypeAsync(id, draft));
    }
}
