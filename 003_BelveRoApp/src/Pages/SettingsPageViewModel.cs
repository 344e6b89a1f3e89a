/*
 * Backs the Settings page. It lists the state of each link in a Connections collection, holds the
 * pilot's SimBrief identity, company code, telephony callsign and logo pickers, and flips switches
 * kept in PlayerSettings or in GlassFrame's static map settings. Each switch property reads its
 * stored value on every get; on set it loads, compares, saves, refreshes the Connections rows
 * where they depend on it, and raises its own change. OnNavigatedToAsync runs on each visit: it
 * subscribes once to the ramp events, reloads the identity and connections, then reads the
 * company, its look and the airport figures. Handlers attached to long-lived or static events hold
 * the page only weakly, and work that may come from other threads is queued on the WPF dispatcher
 * before it touches bound state.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelveRo.App.Efb;
using BelveRo.App.Ramp;
using BelveRo.App.Shell;
using BelveRo.App.Themes;
using BelveRo.Contracts;
using BelveRo.Core.Companies;
using BelveRo.Core.Domain;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Online;
using BelveRo.Sim.Tracking;
namespace BelveRo.App.Pages;
public sealed partial class SettingsPageViewModel : PageViewModel
{
    private IAirportStore airports;
    private ICompanyService company;
    private ILogger<SettingsPageViewModel> logger;
    private ToastService toasts;
    private DeveloperToolsViewModel tools;
    /// <summary>
    /// Codes that are always spot-checked in developer mode, after the company's home base when it
    /// has one.
    /// </summary>
    private static readonly string[] CheckAirports = new[] { "KVNY", "KDAL" };
    private SharedWorld shared;
    private MarketMonitorViewModel monitor;
    private EfbBridge tablet;
    private SimConnectManager sim;
    private RampToolsViewModel rampTools;
    private RampTrafficGate rampGate;
    private RampTrafficDriver ramp;
    private StandGate standGate;
    private StandMarshaller marshaller;
    private AgentSetup agentSetup;
    /// <summary>
    /// Set once HearSimAgent has attached its handler, so repeated reads of SimAgentLine don't
    /// attach another.
    /// </summary>
    private bool _simAgentHeard;

    /// <summary>
    /// Every dependency after shared is optional and may arrive as null; each use below goes
    /// through ?. or a null check, so the page works with any of them missing. The palette tiles
    /// are built here with the current palette marked selected.
    /// </summary>
    public SettingsPageViewModel(IAirportStore airports, ICompanyService company, ILogger<SettingsPageViewModel> logger, ToastService toasts, DeveloperToolsViewModel tools, SharedWorld shared, MarketMonitorViewModel? monitor = null, EfbBridge? tablet = null, SimConnectManager? sim = null, RampToolsViewModel? rampTools = null, RampTrafficGate? rampGate = null, RampTrafficDriver? ramp = null, StandGate? standGate = null, StandMarshaller? marshaller = null, AgentSetup? agentSetup = null)
    {
        this.airports = airports;
        this.company = company;
        this.logger = logger;
        this.toasts = toasts;
        this.tools = tools;
        this.shared = shared;
        this.monitor = monitor;
        this.tablet = tablet;
        this.sim = sim;
        this.rampTools = rampTools;
        this.rampGate = rampGate;
        this.ramp = ramp;
        this.standGate = standGate;
        this.marshaller = marshaller;
        this.agentSetup = agentSetup;
        Connections = new System.Collections.ObjectModel.ObservableCollection<ConnectionRow>();
        // Assigns the backing field rather than Tab, so OnTabChanged doesn't run during
        // construction and nothing is loaded before developer mode has been read.
        tab = "Connections";
        var palettes = new System.Collections.ObjectModel.ObservableCollection<PaletteChoice>();
        foreach(var choice in ThemePalette.Choices.Select(p => new PaletteChoice(p) { IsSelected = p.Key == ThemePalette.Current.Key })) palettes.Add(choice);
        Palettes = palettes;
    }

    public RampToolsViewModel? RampTools => this.rampTools;

    /// <summary>Whether the ramp-traffic switch is offered here at all.</summary>
    public bool RampTrafficOffered => this.rampGate?.Offered ?? false;

    /// <summary>
    /// With no StandGate the stand switches are not offered.
    /// </summary>
    public bool StandsOffered => this.standGate?.Offered ?? false;

    /// <summary>Whether a parking stand is picked for each leg from the sim's scenery.</summary>
    public bool StandsOn
    {
        // Each read calls Load, so the switch shows what is stored now rather than a copy held by
        // the page.
        get => BelveRo.App.PlayerSettings.Load().StandsOn;
        set
        {
            var settings = BelveRo.App.PlayerSettings.Load();
            // Returning on an unchanged value skips the save, the toast and the change notice,
            // which would otherwise run whenever a binding writes back the value it already holds.
            if(settings.StandsOn == value) return;
            settings.StandsOn = value;
            settings.Save();
            // Turning stands off also calls Gone on the marshaller, when there is one, before
            // SimClientService is told the settings changed.
            if(!value) this.marshaller?.Gone();
            BelveRo.App.SimClientService.SettingsChanged();
            this.toasts.Show(value ? "A parking stand is picked for each leg from the sim's scenery" : "No parking stand picked now");
            this.OnPropertyChanged(nameof(StandsOn));
        }
    }

    public bool StandMarshallerOffered => this.standGate?.MarshallerOffered ?? false;

    /// <summary>Whether a marshaller is placed beside the stand as the pilot lands.</summary>
    public bool StandMarshallerOn
    {
        get => BelveRo.App.PlayerSettings.Load().StandMarshallerOn;
        set
        {
            var settings = BelveRo.App.PlayerSettings.Load();
            if(settings.StandMarshallerOn == value) return;
            settings.StandMarshallerOn = value;
            settings.Save();
            // Only switching off acts on the marshaller at once; switching on just changes the
            // saved flag.
            if(!value) this.marshaller?.Gone();
            this.toasts.Show(value ? "A marshaller stands beside your stand as you land" : "No marshaller placed at your stand now");
            this.OnPropertyChanged(nameof(StandMarshallerOn));
        }
    }

    /// <summary>Whether the sim agent is switched on; switching it links it now or turns it off.</summary>
    public bool SimAgentOn
    {
        get => BelveRo.App.PlayerSettings.Load().SimAgentOn;
        set
        {
            var settings = BelveRo.App.PlayerSettings.Load();
            if(settings.SimAgentOn == value) return;
            settings.SimAgentOn = value;
            settings.Save();
            // Attaches the Changed handler before the link or turn-off starts, so what the agent
            // reports during that work reaches the page.
            this.HearSimAgent();
            var setup = this.agentSetup;
            if(setup != null)
            {
                // The tasks are not awaited: the setter returns at once, and anything the agent
                // reports afterwards arrives through Changed.
                if(!value) _ = setup.TurnOffAsync();
                else _ = setup.LinkNowAsync();
            }
            this.OnPropertyChanged(nameof(SimAgentOn));
            // Raises the line, problem and link-button notices now, without waiting for the agent
            // to report.
            this.SimAgentHeard();
        }
    }

    public bool SimAgentInstalled => AgentSetup.Installed;

    public string SimAgentLine
    {
        // Reading the line is what first attaches the handler, so the page starts hearing the
        // agent as soon as the view binds to it.
        get { this.HearSimAgent(); return this.agentSetup?.Line ?? ""; }
    }

    public string? SimAgentProblem => this.agentSetup?.Problem;

    public bool SimAgentCanLink => this.agentSetup?.CanLink ?? false;

    [RelayCommand]
    private Task LinkSimAgentAsync()
    {
        this.HearSimAgent();
        // With no AgentSetup the command completes at once and does nothing.
        return this.agentSetup?.LinkNowAsync() ?? Task.CompletedTask;
    }

    /// <summary>Hears the sim agent's changes once; a weak handler, so the agent doesn't keep the page alive.</summary>
    private void HearSimAgent()
    {
        // Nothing is attached while agentSetup is null, and the flag stays false in that case, so
        // a later call can still attach.
        if(this._simAgentHeard || this.agentSetup is not { } setup) return;
        this._simAgentHeard = true;
        var weak = new System.WeakReference<SettingsPageViewModel>(this);
        // The handler captures only the weak reference and the setup, never this, so the
        // subscription can't keep the page from being collected; the first Changed after
        // collection detaches it.
        System.Action heard = null;
        heard = () =>
        {
            if(!weak.TryGetTarget(out var page)) { setup.Changed -= heard; return; }
            // Changed may be raised from a background task, so the notices are queued on the
            // dispatcher; with no Application they are dropped.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(page.SimAgentHeard));
        };
        setup.Changed += heard;
    }

    private void SimAgentHeard()
    {
        this.OnPropertyChanged(nameof(SimAgentLine));
        this.OnPropertyChanged(nameof(SimAgentProblem));
        this.OnPropertyChanged(nameof(SimAgentCanLink));
    }

    /// <summary>Whether other operators' aircraft come to the ramp; switching it on clears the reason it last turned itself off.</summary>
    public bool RampTrafficOn
    {
        get => BelveRo.App.PlayerSettings.Load().RampTrafficOn;
        set
        {
            var settings = BelveRo.App.PlayerSettings.Load();
            if(settings.RampTrafficOn == value) return;
            settings.RampTrafficOn = value;
            // Switching on clears the stored reason, so RampRow and RampNote stop reporting Turned
            // off; switching off leaves whatever reason is stored.
            if(value) settings.RampTrafficOffReason = "";
            settings.Save();
            // Runs after Save, so the ramp row reads the new value back through RampTrafficOn's
            // getter.
            this.ReadConnections();
            this.toasts.Show(value ? "Other aircraft come when you're parked, or slowing after landing" : "No other aircraft on the ramp now");
            this.OnPropertyChanged(nameof(RampTrafficOn));
            this.OnPropertyChanged(nameof(RampTrafficNote));
            this.OnPropertyChanged(nameof(RampTrafficWhy));
        }
    }

    /// <summary>
    /// With no driver the status reads Off; a stored reason takes the place of the status, for
    /// example reason X gives Turned off: X.
    /// </summary>
    public string RampTrafficNote => RampNote(BelveRo.App.PlayerSettings.Load().RampTrafficOffReason, this.ramp?.Status ?? "Off");

    public string RampTrafficWhy => this.rampGate?.Why ?? "";

    /// <summary>The Connections row for ramp traffic: on and what's on the ramp now, turned off and why, or off.</summary>
    internal static ConnectionRow RampRow(bool on, string offReason, string status) => new("Ramp traffic", on ? new Chip("On", "Good") : offReason.Length > 0 ? new Chip("Turned off", "Warn") : new Chip("Off", "Muted"), on ? status : (offReason.Length > 0 ? offReason : "Other operators' aircraft aren't parked in the sim"));

    /// <summary>The notes the page carries under what's on the ramp now: what the passes keep showing, or, when they've turned themselves off, the reason they gave.</summary>
    internal static string RampNote(string offReason, string status) => offReason.Length > 0 ? "Turned off: " + offReason + "." : status;
    /// <summary>
    /// Handles both the driver's StatusChanged and the gate's Changed. The work is queued on the
    /// dispatcher because it edits Connections, a bound ObservableCollection that WPF requires to
    /// change on the UI thread; when Application.Current is null nothing runs.
    /// </summary>
    private void OnRampChanged(object? sender, System.EventArgs e)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            this.OnPropertyChanged(nameof(this.RampTrafficOffered)); this.OnPropertyChanged(nameof(this.RampTrafficOn)); this.OnPropertyChanged(nameof(this.RampTrafficNote)); this.OnPropertyChanged(nameof(this.RampTrafficWhy)); this.OnPropertyChanged(nameof(this.StandsOffered)); this.OnPropertyChanged(nameof(this.StandMarshallerOffered));
            this.rampTools?.Refresh();
            this.ReadConnections();
        });
    }

    /// <summary>What the Connections tab lists: every link component of the app and its state.</summary>
    public ObservableCollection<ConnectionRow> Connections { get; }

    /// <summary>
    /// Rebuilds the Connections list from scratch each time, so no row lags behind its source, then
    /// picks the page's headline from it. Example: server answering, sim closed, no SimBrief
    /// identity: the sim row is Muted, which doesn't count as broken, the SimBrief row is Warn, so
    /// the headline reads SimBrief: not set with that row's detail.
    /// </summary>
    private void ReadConnections()
    {
        var simBrief = BelveRo.App.AccountSettings.Load().SimBriefIdentity;
        // Probes the add-on's folders afresh, so an install or removal made outside the page shows
        // on the next read.
        var link = TabletAppState();
        this.Connections.Clear();
        foreach(var row in ConnectionRows(shared.ServerName, shared.Reachable, sim?.SimRunning == true, simBrief, link, TabletLinkOn))
            this.Connections.Add(row);
        // Ramp traffic: another thing the player can switch off, so its state (on, off, or off and why) is a line here too.
        if(this.RampTrafficOffered)
            this.Connections.Add(RampRow(this.RampTrafficOn, BelveRo.App.PlayerSettings.Load().RampTrafficOffReason, this.ramp?.Status ?? "Off"));
        // Only Warn and Bad count, and the first such row in list order wins, so a read-only
        // shared world outranks a missing SimBrief identity and both outrank ramp traffic.
        var broken = this.Connections.FirstOrDefault(c => c.State.Tone is "Warn" or "Bad");
        this.Sky = broken != null ? new PageSky(broken.Name + ": " + broken.State.Text.ToLowerInvariant(), broken.Detail) : new PageSky("Everything is set up", sim?.SimRunning == true ? "Linked to MSFS 2024: flights can be tracked" : "Charter Inc links to MSFS 2024 when the sim starts");
    }

    /// <summary>The Connections tab's link rows; the shared world's line is the server by its name, never by its web address.</summary>
    internal static System.Collections.Generic.IReadOnlyList<ConnectionRow> ConnectionRows(string server, bool reachable, bool simRunning, string simBrief, string tabletApp, bool linkOn) => new ConnectionRow[]
    {
        new("Shared world", reachable ? new Chip("Connected", "Good") : new Chip("Read-only", "Warn"), reachable ? server : server + " isn't answering: the pages show what they last read"),
        new("MSFS 2024", simRunning ? new Chip("Connected", "Good") : new Chip("Not running", "Muted"), simRunning ? "SimConnect is linked: flights can be tracked" : "Charter Inc links to it when the sim starts"),
        new("SimBrief", simBrief.Length > 0 ? new Chip("Set", "Good") : new Chip("Not set", "Warn"), simBrief.Length > 0 ? ((simBrief.All(char.IsAsciiDigit) ? "Pilot ID" : "Username") + " " + simBrief) : "Dispatch needs it to fetch your OFP: set it below"),
        new("Tablet app", tabletApp.StartsWith("Version", System.StringComparison.Ordinal) ? new Chip("In the sim", "Good") : new Chip("Not in the sim", "Muted"), tabletApp),
        new("Tablet link", linkOn ? new Chip("On", "Good") : new Chip("Off", "Muted"), linkOn ? "The flight goes to the tablet" : "Nothing goes to the tablet; the flight is tracked as before"),
    };

    /// <summary>
    /// Stored inverted as EfbLinkOff, so a stored false means the link is on.
    /// </summary>
    public bool TabletLinkOn
    {
        get => !BelveRo.App.PlayerSettings.Load().EfbLinkOff;
        set
        {
            var settings = BelveRo.App.PlayerSettings.Load();
            // Compares against the inverse: value true with EfbLinkOff false means nothing
            // changed.
            if(settings.EfbLinkOff == !value) return;
            settings.EfbLinkOff = !value;
            settings.Save();
            this.ReadConnections();
            // Tells a running bridge as well as the saved settings, so the bridge follows the
            // switch in this session.
            if(tablet != null) tablet.LinkOn = value;
            toasts.Show(value ? "The tablet gets the flight again" : "Nothing goes to the tablet now");
            OnPropertyChanged(nameof(TabletLinkOn));
        }
    }

    /// <summary>Where things are kept: the company on the shared world's server, this PC's own flights' recordings in its recordings folder.</summary>
    public string SaveFolderText => $"Your company is on the shared world's server ({shared.ServerName}), not on this PC. This PC keeps your flights' recordings, in {BelveRo.App.AppPaths.RecordingsDirectory}.";

    /// <summary>Opens a named panel from outside the page, so a notice elsewhere in the app can take the pilot straight to the right place.</summary>
    public override void OpenView(string view) => Tab = view;
    /// <summary>The colour palettes the Settings gallery offers.</summary>
    public ObservableCollection<PaletteChoice> Palettes { get; }

    /// <summary>
    /// Reads ThemePalette.Current.Key after Apply rather than reusing key, so the selected tile and
    /// the saved AccentPalette both follow whatever Apply made current.
    /// </summary>
    [RelayCommand]
    private void PickPalette(string key)
    {
        ThemePalette.Apply(key);
        foreach(var shown in this.Palettes) shown.IsSelected = shown.Key == ThemePalette.Current.Key;
        var settings = BelveRo.App.PlayerSettings.Load();
        settings.AccentPalette = ThemePalette.Current.Key;
        settings.Save();
    }

    /// <summary>Flips between Soft and Midnight, through the same switch the shell's own buttons use.</summary>
    public bool DarkMode
    {
        // Only the look named Midnight counts as dark; any other name reads as light.
        get => ThemeLook.Current == "Midnight";
        set
        {
            if(value == this.DarkMode) return;
            // Going through the shell keeps its own look buttons in step; without a ShellViewModel
            // behind the main window the look is applied directly.
            if(System.Windows.Application.Current?.MainWindow?.DataContext is ShellViewModel shell) shell.SwitchLook(value ? "Midnight" : "Soft");
            else ThemeLook.Apply(value ? "Midnight" : "Soft");
            // The maps may paint in the app's look, so their look's name is said again too.
            this.OnPropertyChanged(nameof(DarkMode));
            this.OnPropertyChanged(nameof(EarthLookName));
        }
    }

    /// <summary>How the maps are drawn: on the GPU, or on the off-screen painter.</summary>
    public bool EarthOnCard
    {
        // Stored inverted as EarthOnPainter, so the GPU is the choice whenever that flag is false.
        get => !BelveRo.App.PlayerSettings.Load().EarthOnPainter;
        set
        {
            if(value == this.EarthOnCard) return;
            var settings = BelveRo.App.PlayerSettings.Load();
            settings.EarthOnPainter = !value;
            settings.Save();
            // Saving only records the choice; assigning UseGpu hands it to GlassFrame in this run.
            BelveRo.App.Controls.GlassFrame.UseGpu = value;
            this.OnPropertyChanged(nameof(EarthOnCard));
        }
    }

    /// <summary>The look the maps paint in, or LikeTheApp when they follow the app's own.</summary>
    public string EarthLookName
    {
        // An empty or null GlassFrame.EarthLook means the maps follow the app and is shown as
        // LikeTheApp; the first read also attaches the change handler.
        get { this.HearEarthLook(); var look = BelveRo.App.Controls.GlassFrame.EarthLook; return look is not null && look.Length > 0 ? look : LikeTheApp; }
        set
        {
            // Maps LikeTheApp back to the empty name GlassFrame keeps for following the app; when
            // the maps already follow the app, picking it again returns without a notice.
            var chosen = value == LikeTheApp ? "" : value;
            if(chosen == BelveRo.App.Controls.GlassFrame.EarthLook) return;
            BelveRo.App.Controls.GlassFrame.KeepEarthLook(chosen);
            this.OnPropertyChanged(nameof(EarthLookName));
        }
    }

    /// <summary>What a look's choice reads as: it paints the app's own look of the moment instead of a set one.</summary>
    public const string LikeTheApp = "App";
    /// <summary>
    /// Set once HearEarthLook has attached its static handler.
    /// </summary>
    private bool _earthLookHeard;
    /// <summary>Hears the maps' look change from anywhere; a weak handler, so the static event doesn't keep the page alive.</summary>
    private void HearEarthLook()
    {
        if(this._earthLookHeard) return;
        this._earthLookHeard = true;
        var weak = new System.WeakReference<SettingsPageViewModel>(this);
        System.EventHandler heard = null;
        // The handler holds the page only weakly because EarthLookChanged is static and would
        // otherwise keep it alive for the app's lifetime; it detaches itself on the first event
        // after the page is gone.
        heard = (_, _) => { if(weak.TryGetTarget(out var page)) page.OnPropertyChanged(nameof(EarthLookName)); else BelveRo.App.Controls.GlassFrame.EarthLookChanged -= heard; };
        BelveRo.App.Controls.GlassFrame.EarthLookChanged += heard;
    }

    private bool _earthDetailHeard;
    /// <summary>
    /// Same pattern as HearEarthLook for the detail switches: the one static EarthDetailChanged
    /// refreshes all four, whichever detail changed.
    /// </summary>
    private void HearEarthDetail()
    {
        if(this._earthDetailHeard) return;
        this._earthDetailHeard = true;
        var weak = new System.WeakReference<SettingsPageViewModel>(this);
        System.EventHandler heard = null;
        heard = (_, _) => { if(weak.TryGetTarget(out var page)) { page.OnPropertyChanged(nameof(EarthBorders)); page.OnPropertyChanged(nameof(EarthCities)); page.OnPropertyChanged(nameof(EarthUrban)); page.OnPropertyChanged(nameof(EarthRoads)); } else BelveRo.App.Controls.GlassFrame.EarthDetailChanged -= heard; };
        BelveRo.App.Controls.GlassFrame.EarthDetailChanged += heard;
    }

    /// <summary>What the card's maps draw besides the land and the coast: borders, cities, the urban landscape, roads, each on its own switch.</summary>
    public bool EarthBorders
    {
        // Reading any of the four switches attaches the detail handler the first time.
        get { this.HearEarthDetail(); return BelveRo.App.Controls.GlassFrame.ShowBorders; }
        // Passes only this switch to KeepDetail, by name, and raises the notice only when the
        // value differs from the current one.
        set { if(value != this.EarthBorders) { BelveRo.App.Controls.GlassFrame.KeepDetail(borders: value); this.OnPropertyChanged(nameof(EarthBorders)); } }
    }
    public bool EarthCities
    {
        get { this.HearEarthDetail(); return BelveRo.App.Controls.GlassFrame.ShowCities; }
        set { if(value != this.EarthCities) { BelveRo.App.Controls.GlassFrame.KeepDetail(cities: value); this.OnPropertyChanged(nameof(EarthCities)); } }
    }
    public bool EarthUrban
    {
        get { this.HearEarthDetail(); return BelveRo.App.Controls.GlassFrame.ShowUrban; }
        set { if(value != this.EarthUrban) { BelveRo.App.Controls.GlassFrame.KeepDetail(urban: value); this.OnPropertyChanged(nameof(EarthUrban)); } }
    }
    public bool EarthRoads
    {
        get { this.HearEarthDetail(); return BelveRo.App.Controls.GlassFrame.ShowRoads; }
        set { if(value != this.EarthRoads) { BelveRo.App.Controls.GlassFrame.KeepDetail(roads: value); this.OnPropertyChanged(nameof(EarthRoads)); } }
    }

    /// <summary>The Developer tools panel.</summary>
    public DeveloperToolsViewModel Tools => this.tools;

    /// <summary>What the Market monitor tab shows.</summary>
    public MarketMonitorViewModel? Monitor => this.monitor;

    public override string Title => "Settings";
    public override string Section => "You";
    public override bool QuietWhenReadOnly => true;
    public override string Icon => "IconCog";
    public override string Subtitle => "SimBrief, the company code, airports, appearance";
    public override string Placeholder => "";
    /// <summary>
    /// Trims the typed identity before saving, so " 12345 " is stored and shown as 12345, and an
    /// all-blank entry clears it.
    /// </summary>
    [RelayCommand]
    private void SaveSimBrief()
    {
        var settings = BelveRo.App.AccountSettings.Load();
        settings.SimBriefIdentity = this.SimBriefIdentity.Trim();
        settings.Save();
        // Tells the running client too, not just the next start.
        BelveRo.App.SimClientService.SimBriefSaved(settings.SimBriefIdentity);
        this.SimBriefSaved = settings.SimBriefIdentity.Length == 0 ? "Cleared." : "Saved.";
        this.ReadConnections();
        this.toasts.Show(settings.SimBriefIdentity.Length == 0 ? "SimBrief identity cleared" : "SimBrief identity saved");
        // Only the kind is logged, never the identity itself: all ASCII digits counts as a pilot
        // ID, anything else as a username.
        this.logger.LogInformation("SimBrief identity saved ({Kind})", settings.SimBriefIdentity.All(char.IsAsciiDigit) && settings.SimBriefIdentity.Length > 0 ? "pilot ID" : "username");
    }

    /// <summary>What the app's tablet build is against the sim's installed copy, in plain words.</summary>
    private static string TabletAppState()
    {
        // Checks in order: the build's own copy, the sim's Community folder, then the installed
        // copy, and returns the first sentence that applies. Only the installed case begins with
        // Version, which ConnectionRows keys its In the sim chip on, so that wording must keep its
        // first word.
        try
        {
            var bundled = BelveRo.App.EfbInstall.VersionOf(BelveRo.App.EfbInstall.Bundled);
            if(bundled == null) return "This build doesn't carry it (a development build).";
            var community = BelveRo.App.EfbInstall.CommunityFolder();
            if(community == null) return "MSFS 2024's Community folder wasn't found.";
            // The probe looks in this one folder under Community and nowhere else.
            var destination = Path.Combine(community, "charterinc-efb-companion");
            var installed = BelveRo.App.EfbInstall.VersionOf(destination);
            // A folder that exists without a readable version is told apart from no folder at all,
            // so the pilot is pointed to reinstalling rather than a first install.
            return installed != null
                ? $"Version {installed} is in the sim; this release carries {bundled}."
                : Directory.Exists(destination) ? $"The sim's copy has no readable version: install {bundled} to repair it." : "Not in the sim yet.";
        }
        catch(System.Exception probe) when(probe is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a sentence; any other exception leaves the method.
            return "The sim's folders couldn't be read: " + probe.Message;
        }
    }

    /// <summary>Whether the Install button means anything here: a build that carries the files and an MSFS 2024 Community folder.</summary>
    public bool CanInstallTabletApp => BelveRo.App.EfbInstall.VersionOf(BelveRo.App.EfbInstall.Bundled) != null
        && BelveRo.App.EfbInstall.CommunityFolder() != null;

    /// <summary>
    /// A static call, so it acts even when no EfbBridge was passed to this page.
    /// </summary>
    [RelayCommand]
    private void ReconnectTablet() => BelveRo.App.Efb.EfbBridge.AskReconnect();

    /// <summary>Puts the app's tablet build into MSFS 2024's Community folder, for the pilot who chose Later but wants it now.</summary>
    [RelayCommand]
    private void InstallTabletApp()
    {
        // Declared outside the try so the success path after it can use the folder Install
        // returned.
        string destination;
        try
        {
            destination = BelveRo.App.EfbInstall.Install();
        }
        catch(System.Exception error) when(error is IOException or UnauthorizedAccessException or System.InvalidOperationException)
        {
            // These three failure kinds show their message under the button and stop before any
            // refresh or toast; other exceptions propagate.
            this.TabletApp = error.Message;
            this.logger.LogWarning(error, "The tablet app couldn't be put in the sim");
            return;
        }
        this.TabletApp = "In the sim at " + destination + ", on the EFB from its next start.";
        this.ReadConnections();
        this.toasts.Show("The tablet app is in MSFS 2024");
        this.logger.LogInformation("The tablet app is in the sim: {Folder}", destination);
        // Installing here is the same as choosing Install in the card: the offer stays off, and the Later it held shouldn't hold its
        // place if an uninstall brings it back. Cleared only after the copy has run, so a failure keeps the old Later's meaning.
        var after = BelveRo.App.PlayerSettings.Load();
        // Nothing stored means nothing to clear, so no save is made.
        if(string.IsNullOrEmpty(after.EfbLaterAt)) return;
        after.EfbLaterAt = "";
        // A failed save here is only logged: the copy already succeeded and its message stands.
        try { after.Save(); }
        catch(System.Exception clearSaveError) when(clearSaveError is IOException or UnauthorizedAccessException) { this.logger.LogWarning(clearSaveError, "The tablet app's Later couldn't be cleared"); }
    }

    /// <summary>
    /// Saves, then reads the code back so the box shows what the service kept rather than what was
    /// typed. A non-null error from SetAirlineCodeAsync is shown instead of Saved and suppresses
    /// the toast; the read-back still runs, so a rejected code is replaced by the stored one.
    /// </summary>
    [RelayCommand]
    private async Task SaveAirlineCodeAsync()
    {
        try
        {
            var error = await this.company.SetAirlineCodeAsync(this.AirlineCode);
            this.AirlineCode = await this.company.GetAirlineCodeAsync() ?? "";
            this.AirlineCodeSaved = error ?? (this.AirlineCode.Length == 0 ? "Cleared: SimBrief will use your tail number as the callsign." : "Saved.");
            if(error == null) this.toasts.Show(this.AirlineCode.Length == 0 ? "Company code cleared" : "Company code " + this.AirlineCode + " saved");
        }
        catch(System.Exception ex)
        {
            // Exceptions from either call land here and are shown as text; nothing is rethrown.
            this.logger.LogError(ex, "Saving the company code failed");
            this.AirlineCodeSaved = "Couldn't save the code: " + ex.Message;
        }
    }

    /// <summary>
    /// Same save, read back and report pattern as the company code, with its own result line.
    /// </summary>
    [RelayCommand]
    private async Task SaveTelephonyCallsignAsync()
    {
        try
        {
            var error = await this.company.SetTelephonyCallsignAsync(this.TelephonyCallsign);
            this.TelephonyCallsign = await this.company.GetTelephonyCallsignAsync() ?? "";
            this.TelephonyCallsignSaved = error ?? (this.TelephonyCallsign.Length == 0 ? "Cleared." : "Saved.");
            if(error == null) this.toasts.Show(this.TelephonyCallsign.Length == 0 ? "Telephony callsign cleared" : "Telephony callsign " + this.TelephonyCallsign + " saved");
        }
        catch(System.Exception ex)
        {
            this.logger.LogError(ex, "Saving the telephony callsign failed");
            this.TelephonyCallsignSaved = "Couldn't save the callsign: " + ex.Message;
        }
    }
    /// <summary>
    /// Guards the ramp subscriptions so returning to the page doesn't attach the handlers a second
    /// time.
    /// </summary>
    private bool _rampWatched;
    /// <summary>
    /// Runs on each visit. State kept in settings is refreshed first and synchronously, then the
    /// company and the airport figures are read.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        // First arrival: hear the ramp driver's status changes, so the note below stays true while the page is up.
        if(!this._rampWatched && (this.ramp != null || this.rampGate != null))
        {
            this._rampWatched = true;
            if(this.ramp != null) this.ramp.StatusChanged += this.OnRampChanged;
            if(this.rampGate != null) this.rampGate.Changed += this.OnRampChanged;
        }
        // Where the ramp-traffic offer stands right now (the reasons it clears change while the page is up).
        this.OnPropertyChanged(nameof(this.RampTrafficOffered)); this.OnPropertyChanged(nameof(this.RampTrafficOn)); this.OnPropertyChanged(nameof(this.RampTrafficNote)); this.OnPropertyChanged(nameof(this.StandMarshallerOffered));
        // Read before RefreshAsync, which skips the spot checks unless developer mode is on, and
        // before the Developer tab check just below.
        this.DeveloperMode = BelveRo.App.PlayerSettings.Load().DeveloperTools;
        // OnTabChanged fires only on a change, so arriving with the Developer or Market tab already
        // open loads it here.
        this.OnTabChanged(this.Tab);
        this.SimBriefIdentity = BelveRo.App.AccountSettings.Load().SimBriefIdentity;
        this.ReadConnections();
        this.OnPropertyChanged(nameof(this.SaveFolderText));
        // Clears the result lines left from a previous visit.
        this.AirlineCodeSaved = "";
        this.TelephonyCallsignSaved = "";
        try
        {
            // Both reads start before either is awaited, so they run together.
            var companyRead = this.company.GetAsync();
            var reading = this.airports.GetInfoAsync();
            Observe(new Task[] { reading });
            var mine = await companyRead;
            this.AirlineCode = mine?.AirlineCode ?? "";
            this.TelephonyCallsign = mine?.TelephonyCallsign ?? "";
            // Set before ReadLookAsync so the logo preview has the company's name when the pickers
            // fill.
            this.LookName = mine?.Name ?? "";
            await this.ReadLookAsync();
            var info = await reading;
            // The home base, when known, goes first in the spot checks.
            await this.RefreshAsync(info, mine?.HomeBaseIcao);
        }
        catch(System.Exception ex)
        {
            this.logger.LogError(ex, "Loading the settings failed");
            // A failure of the company read, the airport read or RefreshAsync shows as a single
            // Bad fact in place of the figures; ReadLookAsync catches its own errors.
            this.AirportFacts = new[] { new Fact("Airports", "Couldn't read the company or the airport list: " + ex.Message, "", "Bad") };
        }
    }

    /// <summary>
    /// Turns the airport database summary into facts and, in developer mode, into spot-check lines.
    /// </summary>
    private async Task RefreshAsync(AirportDatabaseInfo info, string? home)
    {
        if(info.AirportCount == 0)
        {
            // Zero airports means the shared world hasn't been seeded: one Bad fact, and the check
            // below then clears the spot checks.
            this.AirportFacts = new[] { new Fact("Airports", "None in the shared world yet: its airports haven't been seeded.", "", "Bad") };
        }
        else
        {
            // N0 groups thousands with no decimals, so 41234 reads 41,234 in an English culture;
            // the import time is shown as month, day and year.
            this.AirportFacts = new[]
            {
                new Fact("Airports", $"{info.AirportCount:N0}"),
                new Fact("Runways", $"{info.RunwayCount:N0}"),
                new Fact("Towered", $"{info.TowerCount:N0}"),
                new Fact("As of", $"{info.LastImportUtc:MMM d, yyyy}"),
            };
        }

        if(!this.DeveloperMode || info.AirportCount == 0)
        {
            this.SpotChecks = "";
            return;
        }

        // Home base first, then the fixed codes; Distinct drops a repeat, so a home of KDAL gives
        // KDAL then KVNY.
        var icaos = (home == null ? CheckAirports : new[] { home }.Concat(CheckAirports)).Distinct();
        // The lookups run concurrently, and WhenAll returns their lines in the same order as
        // icaos.
        var readings = await Task.WhenAll(icaos.Select(async icao => Describe(icao, await this.airports.FindAsync(icao))));
        this.SpotChecks = string.Join(Environment.NewLine, readings);
    }

    /// <summary>
    /// One line per airport: name, elevation, position to four decimals and its runways longest
    /// first; a missing airport reads as its code followed by not found.
    /// </summary>
    private static string Describe(string icao, Airport? airport)
    {
        return airport == null
            ? icao + ": not found"
            : $"{icao} {airport.Name}, elev {airport.ElevationFt:N0} ft, {airport.Latitude:F4}, {airport.Longitude:F4}: {string.Join(", ", airport.Runways.OrderByDescending(r => r.LengthFt).Select(r => $"{r.Designation} {r.LengthFt:N0} × {r.WidthFt:N0} ft (surface {r.Surface})"))}";
    }

    [ObservableProperty] private IReadOnlyList<Fact> airportFacts = System.Array.Empty<Fact>();

    [ObservableProperty] private string spotChecks = "";

    [ObservableProperty] private string simBriefIdentity = "";

    [ObservableProperty] private bool developerMode;

    [ObservableProperty]
    private string? tab;

    [ObservableProperty] private string simBriefSaved = "";

    /// <summary>
    /// Filled by probing the sim's folders when the page is constructed; InstallTabletApp replaces
    /// it with the install's outcome.
    /// </summary>
    [ObservableProperty] private string tabletApp = TabletAppState();

    [ObservableProperty] private string airlineCode = "";

    [ObservableProperty] private string airlineCodeSaved = "";

    [ObservableProperty] private string telephonyCallsign = "";

    [ObservableProperty] private string telephonyCallsignSaved = "";

    /// <summary>
    /// Loads a tab's data when it is opened, and only in developer mode; the market monitor is
    /// optional and skipped when absent.
    /// </summary>
    partial void OnTabChanged(string? value)
    {
        if(value == "Developer" && this.DeveloperMode)
            this.tools.LoadAsync();
        if(value == "Market" && this.DeveloperMode && this.monitor != null)
            this.monitor.LoadAsync();
    }

    partial void OnDeveloperModeChanged(bool value)
    {
        var settings = BelveRo.App.PlayerSettings.Load();
        if(settings.DeveloperTools != value) { settings.DeveloperTools = value; settings.Save(); }
        // Switching developer mode off sends the marshaller away when it isn't switched on.
        if(!value && this.marshaller is { On: false }) this.marshaller.Gone();
    }

    // ---------- the company's look ----------

    /// <summary>The company's name, for the logo preview.</summary>
    [ObservableProperty] private string lookName = "";

    /// <summary>The mark in use, by key.</summary>
    [ObservableProperty] private string lookMark = "ring";
    /// <summary>The marks the gallery offers, one tile each.</summary>
    public ObservableCollection<MarkChoice> MarkChoices { get; } = new(CompanyLooks.Marks.Select(m => new MarkChoice(m.Item1, m.Item2)));

    [ObservableProperty] private string lookInitials = "";

    [ObservableProperty] private string lookPrimary = "#1F3A5F";

    [ObservableProperty] private string lookSecondary = "#E8C77A";

    /// <summary>
    /// Starts on the first font CompanyLooks offers.
    /// </summary>
    [ObservableProperty] private string lookFont = CompanyLooks.Fonts[0];

    /// <summary>What the look was last saved as, for the line under Save: "Saved." or what went wrong.</summary>
    [ObservableProperty] private string lookSaved = "";
    /// <summary>What's wrong with the picked look once its colours and initials are whole, or "".</summary>
    [ObservableProperty] private string lookProblem = "";

    /// <summary>The primary the app actually draws in once this look is up, or "" while the look has a problem.</summary>
    [ObservableProperty] private string lookAdjusted = "";

    /// <summary>The uploaded logo image, or null while the drawn mark shows.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLookImage), nameof(LookImagePreview))]
    private string? lookImage;

    /// <summary>The logo image's state, for the pilot: "" until they pick one.</summary>
    [ObservableProperty] private string lookImageMessage = "";
    /// <summary>The common colours to pick from: navies, burgundies, greens and a few warm ones, each with a secondary that reads on it.</summary>
    public static System.Collections.Generic.IReadOnlyList<ColourPreset> Presets { get; } = new[]
    {
        new ColourPreset("#1F3A5F", "#E8C77A"),
        new ColourPreset("#7A1F2B", "#F2E6D0"),
        new ColourPreset("#1E4D3A", "#E9D8A6"),
        new ColourPreset("#2B2D42", "#EF8354"),
        new ColourPreset("#0B6E78", "#F1F7F6"),
        new ColourPreset("#5B2A86", "#F4D35E"),
        new ColourPreset("#8C4A12", "#FBEFD9"),
        new ColourPreset("#22313F", "#7FD1B9"),
        new ColourPreset("#A23E48", "#FFF3E2"),
        new ColourPreset("#14213D", "#FCA311"),
    };

    public System.Collections.Generic.IReadOnlyList<string> LookFonts => CompanyLooks.Fonts;
    /// <summary>
    /// An instance wrapper over the static Presets, for bindings.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ColourPreset> ColourPresets => Presets;
    /// <summary>Whether an uploaded image is the company's logo.</summary>
    public bool HasLookImage => this.LookImage != null;

    /// <summary>The logo with the uploaded image in it, or null with no image.</summary>
    public CompanyLook? LookImagePreview => this.LookImage is { } image ? (this.LookPreview ?? new CompanyLook("initials", "C", "#1F3A5F", "#E8C77A", CompanyLooks.Fonts[0])) with { Image = image } : null;

    /// <summary>The logo as things stand in the pickers, or null while the look has a problem (a half-typed colour, say).</summary>
    public CompanyLook? LookPreview
    {
        // Normalises the pickers' values and returns the look only when CompanyLooks.Problem finds
        // nothing; it is worked out afresh on every read.
        get
        {
            var look = CompanyLooks.Normalised(new CompanyLook(this.LookMark, this.LookInitials, this.LookPrimary, this.LookSecondary, this.LookFont));
            return CompanyLooks.Problem(look) == null ? look : null;
        }
    }

    /// <summary>
    /// Lets the pilot pick a PNG or JPEG, sends it to the shared world and shows the returned image
    /// at once; cancelling the dialog does nothing.
    /// </summary>
    [RelayCommand]
    private async Task UploadLogoImageAsync()
    {
        var dialog = new OpenFileDialog { Title = "Upload a logo image", Filter = "PNG or JPEG (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        if(dialog.ShowDialog() != true) return;
        try
        {
            var file = new System.IO.FileInfo(dialog.FileName);
            // The cap is checked on the file's length before any bytes are read: 2 × 1024 × 1024 =
            // 2,097,152 bytes, so a file of exactly that size passes.
            if(file.Length > 2 * 1024 * 1024) { this.LookImageMessage = "The file is over 2 MB."; return; }
            var bytes = await File.ReadAllBytesAsync(file.FullName);
            this.LookImageMessage = "Sending…";
            var response = await this.shared.Api.UploadLogoAsync(bytes);
            // Keeps the image the server returned, not the local bytes.
            this.LookImage = response.Image;
            this.LookImageMessage = "Uploaded. It shows everywhere now.";
            // Pushes the image into the app-wide look right away.
            this.FeedTheLook();
        }
        catch(CharterApiException ex) { this.LookImageMessage = ex.Detail ?? ex.Title; }
        catch(System.Exception ex) { this.logger.LogWarning(ex, "The logo image couldn't be sent"); this.LookImageMessage = "It couldn't be sent. Try again."; }
    }

    /// <summary>
    /// Removes the uploaded image on the server first; the local image is cleared only once that
    /// call returns without error.
    /// </summary>
    [RelayCommand]
    private async Task UseDrawnLogoAsync()
    {
        // Back to the drawn mark from an uploaded image.
        try
        {
            await this.shared.Api.RemoveLogoAsync();
            this.LookImage = null;
            this.LookImageMessage = "The drawn logo shows again.";
            this.FeedTheLook();
        }
        catch(System.Exception ex) { this.logger.LogWarning(ex, "The logo image couldn't be removed"); this.LookImageMessage = "It couldn't be changed. Try again."; }
    }

    /// <summary>Puts the uploaded image into the look the app shows, so the logo everywhere flips without waiting for a save.</summary>
    private void FeedTheLook()
    {
        // With no current look there is nothing to update, so the image waits for ReadLookAsync or
        // a save to publish one; otherwise a copy with only Image changed is published.
        var current = BelveRo.App.Themes.CompanyLookFeed.Current;
        if(current != null) BelveRo.App.Themes.CompanyLookFeed.Set(current with { Image = this.LookImage });
    }

    /// <summary>
    /// Every picker funnels into LookChanged, so each single change redraws the whole preview.
    /// </summary>
    partial void OnLookMarkChanged(string value) => this.LookChanged();
    partial void OnLookInitialsChanged(string value) => this.LookChanged();
    partial void OnLookPrimaryChanged(string value) => this.LookChanged();
    partial void OnLookSecondaryChanged(string value) => this.LookChanged();
    partial void OnLookFontChanged(string value) => this.LookChanged();

    /// <summary>Redraws the preview, the adjusted primary, the problem line and the mark tiles whenever one of the pickers changes.</summary>
    private void LookChanged()
    {
        // The notices go out first so bound previews re-read LookPreview.
        this.OnPropertyChanged(nameof(this.LookPreview)); this.OnPropertyChanged(nameof(this.LookImagePreview));
        var look = this.LookPreview;
        // The adjusted primary is worked out only for a valid look.
        this.LookAdjusted = look == null ? "" : CompanyPalette.Adjusted(look.Primary);
        // Said only once both colours are whole and there are initials: a half-typed pick isn't a problem yet.
        var whole = CompanyLooks.Normalised(new CompanyLook(this.LookMark, this.LookInitials, this.LookPrimary, this.LookSecondary, this.LookFont));
        // The length test runs on the normalised values: 7 is a # and six hex digits. With a
        // primary of #1F3A the line stays empty until the last two digits are typed, then any
        // problem the whole look has is shown.
        this.LookProblem = look == null && whole.Primary.Length == 7 && whole.Secondary.Length == 7 && whole.Initials.Length > 0 ? CompanyLooks.Problem(whole) ?? "" : "";
        // Each mark tile gets the current look with its own mark, or null while the look has a
        // problem.
        foreach(var shown in this.MarkChoices) { shown.IsSelected = shown.Key == this.LookMark; shown.Look = look == null ? null : look with { Mark = shown.Key }; }
    }

    /// <summary>
    /// Copies the stored look into the pickers, publishes it app-wide and refreshes the palettes; a
    /// failure is logged and the pickers keep what they had.
    /// </summary>
    private async Task ReadLookAsync()
    {
        try
        {
            var look = await this.company.GetLookAsync();
            if(look == null) return;   // no company (not signed in): the page keeps its defaults
            // Each assignment runs LookChanged, so the preview passes through mixed states on the
            // way; only the final one is left showing.
            this.LookMark = look.Mark; this.LookInitials = look.Initials; this.LookPrimary = look.Primary; this.LookSecondary = look.Secondary; this.LookFont = look.Font; this.LookImage = look.Image;   // The image last, so LookPreview sees the company's text too.
            this.LookSaved = "";
            BelveRo.App.Themes.CompanyLookFeed.Set(look);
            // RefreshPalettes replaces any Company card, so the palette tiles follow the look just
            // published.
            this.RefreshPalettes();
        }
        catch(System.Exception ex) { this.logger.LogWarning(ex, "The company's look couldn't be read"); }
    }

    [RelayCommand]
    private void PickMark(string key)
    {
        this.LookMark = key;
    }

    [RelayCommand]
    private void PickPreset(ColourPreset preset)
    {
        // Setting the primary first runs LookChanged with the old secondary for a moment; the
        // second assignment settles it.
        var (primary, secondary) = (preset.Primary, preset.Secondary);
        this.LookPrimary = primary; this.LookSecondary = secondary;
    }

    /// <summary>
    /// Saves the normalised pickers without an image, since the image travels through its own
    /// upload and removal calls; a returned problem string is shown and stops the follow-up.
    /// </summary>
    [RelayCommand]
    private async Task SaveLookAsync()
    {
        var look = CompanyLooks.Normalised(new CompanyLook(this.LookMark, this.LookInitials, this.LookPrimary, this.LookSecondary, this.LookFont));
        try
        {
            var problem = await this.company.SetLookAsync(look);
            if(problem != null) { this.LookSaved = problem; return; }
            this.LookSaved = "Saved.";
            // The image is put back onto the published look, so saving the drawn parts doesn't
            // hide an uploaded logo.
            BelveRo.App.Themes.CompanyLookFeed.Set(look with { Image = this.LookImage });
            this.RefreshPalettes();
            this.toasts.Show("Logo saved", "It shows on the rail, in Rankings and on your public profile.", typeof(RankingsPageViewModel), "Open Rankings");
        }
        catch(System.Exception ex)
        {
            // Exceptions are shown as their message only and aren't logged.
            this.LookSaved = ex.Message;
        }
    }

    /// <summary>Rebuilds the palette cards when the choices changed (or a company card is among them), so the Colours tiles settle on the new logo.</summary>
    private void RefreshPalettes()
    {
        // Rebuilds when the keys, or their order, differ from ThemePalette.Choices, or when a
        // Company card is present, so that card's tile is replaced; otherwise the existing tiles
        // stay and only their selection is reset.
        var expected = BelveRo.App.Themes.ThemePalette.Choices.Select(p => p.Key).ToList();
        if(!this.Palettes.Select(p => p.Key).SequenceEqual(expected) || this.Palettes.Any(p => p.Key == "Company"))
        {
            this.Palettes.Clear();
            foreach(var palette in BelveRo.App.Themes.ThemePalette.Choices) this.Palettes.Add(new PaletteChoice(palette));
        }
        foreach(var shown in this.Palettes) shown.IsSelected = shown.Key == BelveRo.App.Themes.ThemePalette.Current.Key;
    }
}
