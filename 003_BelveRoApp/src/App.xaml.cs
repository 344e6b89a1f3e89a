/*
 * Starts and ends the desktop application. OnStartup fixes the culture, sets up Serilog and the
 * theme, installs the exception handlers, waits for any copy it was restarted after, and claims
 * the data folder with a named mutex. It then builds the host, starts the simulator, tablet,
 * ramp-traffic and marshaller services, and shows the main window. Dispatcher exceptions go to a
 * UiProblems instance whose callbacks show a message, restart through Restart, or close, each
 * restart or close backed by a 10 s watchdog. OnExit disposes the links, deletes the tablet trail
 * file, stops the host and releases the mutex.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using BelveRo.App.Controls;
using BelveRo.App.Dialogs;
using BelveRo.App.Efb;
using BelveRo.App.Pages;
using BelveRo.App.Ramp;
using BelveRo.App.Shell;
using BelveRo.App.Themes;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;
using BelveRo.Data;
using BelveRo.Data.Efb;
using BelveRo.Online;
using BelveRo.Sim;
using BelveRo.Sim.Tracking;

namespace BelveRo.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Built in OnStartup only after the one-copy check. When this copy closes at that check it
        /// stays null, which is why OnExit reaches every service through ?.
        /// </summary>
        private IHost _host = null!;

        // The running copy's hold on the data folder.
        private Mutex _oneCopy = null!;

        // Followed by the pid of the copy this one waits for.
        private const string AfterArgument = "--after";

        // The marker a render restart leaves in the data folder.
        private const string RenderRestartFile = "render-restart.txt";

        // The name of the last pipe message sent to the tablet, kept until Charter Inc closes.
        private const string TabletTrailFile = "tablet-last-message.txt";

        // Shows a problem, restarts after a render failure, or closes after a repeated one.
        private readonly UiProblems _problems = new(
            ShowProblem, RestartAfterRenderFailure, null,
            Path.Combine(AppPaths.DataDirectory, RenderRestartFile),
            CloseAfterRenderFailure);

        /// <summary>
        /// The order matters throughout. Culture and logging come first so everything after formats
        /// and logs the same way. Exception handlers come before anything that can throw. The wait
        /// and the mutex come before any service touches the data folder, and the window comes only
        /// after every link has started.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs before anything else so the collector setting covers the whole run; LogStartup
            // later reports whether it was applied.
            AppGc.Apply();
            base.OnStartup(e);

            // The interface's culture is fixed to American English, not the Windows language, so
            // bindings format numbers and dates the same way on every machine.
            CultureInfo culture = CultureInfo.GetCultureInfo("en-US");
            CultureInfo.DefaultThreadCurrentCulture = culture;     // threads started from here on
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;                  // the rest of this thread
            CultureInfo.CurrentUICulture = culture;
            // WPF bindings format with an element's Language rather than with CurrentCulture, so
            // the default for every FrameworkElement is overridden too. This metadata override can
            // be made only once per type, and OnStartup runs once per process.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));

            // If the file sink can't write, say so somewhere that still works.
            Serilog.Debugging.SelfLog.Enable(message =>
            {
                try
                {
                    File.AppendAllText(Path.Combine(AppPaths.LogDirectory, "serilog-selflog.txt"),
                        message + Environment.NewLine);
                }
                // The folder is the app's own; if it's gone or off the disk, losing this line is the least.
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            });

            // Logs everything from Debug up, except Entity Framework Core, which is held at
            // Warning. The rolling sink puts a date stamp into the file name, starts a new file
            // each day and keeps the newest 30. A day's file stops growing at 1L << 30 =
            // 1,073,741,824 bytes, and anything logged past that on the same day is dropped until
            // the next file starts.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
                .WriteTo.File(Path.Combine(AppPaths.LogDirectory, "lannetro-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1L << 30,
                    retainedFileCountLimit: 30)
                .CreateLogger();

            // The user's own settings file.
            PlayerSettings initial = PlayerSettings.Load();

            // The interface's colours and look: apply both before any window exists, to the ones
            // PlayerSettings has just read.
            ThemePalette.Apply(initial.AccentPalette);
            ThemeLook.Apply(initial.Theme);

            // Before anything that can throw during startup.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // ExceptionObject isn't always an Exception; the as-cast then gives null and only the
            // message text is logged.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                Log.Fatal(args.ExceptionObject as Exception, "Unhandled exception");
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                Log.Error(args.Exception, "Unobserved task exception");
                // Marked observed once logged, so it isn't escalated even where the runtime is set
                // to escalate unobserved task exceptions.
                args.SetObserved();
            };

            // Wait for the copy this one was started after, so a restart closes the old window before
            // this one opens instead of arguing with it over the data folder.
            WaitForPreviousCopy(e.Args);

            // With initiallyOwned true, this thread owns the mutex whenever first comes back true,
            // and keeps it until OnExit releases it. The name is built from the data folder, so
            // copies pointed at different data folders don't block each other.
            _oneCopy = new Mutex(true, OneCopyName(AppPaths.DataDirectory), out bool first);
            if (!first)
            {
                Log.Warning("Charter Inc is already running with the data folder {DataDirectory}; this copy closes",
                    AppPaths.DataDirectory);
                MessageBox.Show("Charter Inc is already running. Switch to its window (it may be minimised).",
                    "Charter Inc", MessageBoxButton.OK, MessageBoxImage.Information);
                // This thread never owned the mutex, so it is disposed and nulled here; otherwise
                // OnExit's ReleaseMutex would throw on a mutex held by the other copy.
                _oneCopy.Dispose();
                _oneCopy = null!;
                // Shutdown still runs OnExit. There _host is still null and _oneCopy is now null,
                // so the null-conditional calls skip the services and the mutex.
                Shutdown(0);
                return;
            }

            try
            {
                // Everything from here to the window's Show sits in one try. A failure anywhere,
                // building the host included, ends in the fatal log and exit code 1 below.
                _host = BuildHost(e.Args);
                // The host's loggers and clock for the online and simulator code.
                OnlineLog.Factory = _host.Services.GetRequiredService<ILoggerFactory>();
                // Both statics are set before Start, so code that runs once the host is up already
                // finds the host's logger factory and the system TimeProvider.
                AppClock.Time = _host.Services.GetRequiredService<TimeProvider>();
                _host.Start();
                LogStartup(_host.Services);
                // Game files an older release left beside the exe are taken away.
                int oldGameFiles = OldGameFiles.Remove(AppContext.BaseDirectory);
                // Remove returns how many files it took away; a run that finds none logs nothing.
                if (oldGameFiles > 0)
                {
                    Log.Information("Removed {Count} of the game's files an older release left beside the exe",
                        oldGameFiles);
                }

                // Before the tablet link starts: a leftover trail file means the last run didn't close.
                string tabletTrail = Path.Combine(AppPaths.LogDirectory, TabletTrailFile);
                // Read before the tablet link's first launch writes this run's own message into
                // the same file. For example, if the last run sent a message and was then killed,
                // OnExit never deleted the file. This run reads that name and logs the warning,
                // and the new link then writes its own.
                string? trail = ReadTrail(tabletTrail);
                // A missing file and an empty one are treated the same: no warning.
                if (trail is { Length: > 0 })
                {
                    Log.Warning("Charter Inc didn't close the last time; the last message it sent the tablet was {Trail}", trail);
                }

                // The simulator connection starts first, because the ramp traffic and the
                // marshaller wired further down read its State and ClosedBySim.
                _host.Services.GetRequiredService<SimConnectManager>().Start();
                TabletLinkProcess tabletLink = _host.Services.GetRequiredService<TabletLinkProcess>();
                tabletLink.TrailFile = tabletTrail;   // before Start: its first launch writes the file
                tabletLink.Start();
                EfbBridge efb = _host.Services.GetRequiredService<EfbBridge>();
                // The user's own switch for the tablet link.
                efb.LinkOn = !PlayerSettings.Load().EfbLinkOff;
                // LinkOn comes from a fresh load of the settings file rather than from initial,
                // and is set before Start.
                efb.Start();
                // A flight taken up after the program closed asks the tablet what it kept.
                var flightPage = _host.Services.GetRequiredService<FlightPageViewModel>();
                flightPage.AskTablet = efb.AskRecordAsync;
                // The Flight step's "Reconnect tablet" follows the Settings switch too.
                efb.LinkSwitched += flightPage.TabletLinkSwitched;

                // Both helpers take the same singleton SimConnectManager and ToastService from the
                // host, so their callbacks see the connection started above.
                StartRampTraffic(_host.Services);
                StartStandMarshaller(_host.Services);
                _host.Services.GetRequiredService<AgentSetup>().Start();

                PresenceWatcher.Enabled = true;

                MainWindow window = _host.Services.GetRequiredService<MainWindow>();
                // Assigned as the application's MainWindow before Show, so WPF treats it as the
                // main window from its first appearance.
                MainWindow = window;
                window.Show();

                // Last, once the app is up.
                RestartAfterCrash.Register();
            }
            catch (Exception ex)
            {
                // The log is flushed before the box appears, so the fatal entry is on disk while
                // the box blocks. The mutex is still held here; Shutdown(1) leads to OnExit, which
                // releases it.
                Log.Fatal(ex, "Startup failed");
                Log.CloseAndFlush();
                MessageBox.Show($"Charter Inc could not start:\n\n{ex.Message}\n\nLog: {AppPaths.LogDirectory}",
                    "Charter Inc", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        /// <summary>
        /// Starts a copy of this exe that waits for this process (see WaitForPreviousCopy), then shuts
        /// this app down. The pid is passed as an argument.
        /// </summary>
        public static void Restart()
        {
            // When Environment.ProcessPath isn't known this throws before any process starts, and
            // RestartAfterRenderFailure catches that. ArgumentList passes the pid as its own
            // argument in invariant digits, for example --after 4321, which WaitForPreviousCopy
            // parses in the new copy.
            var start = new ProcessStartInfo(Environment.ProcessPath
                ?? throw new InvalidOperationException("The app's path isn't known."))
            {
                ArgumentList = { AfterArgument, Environment.ProcessId.ToString(CultureInfo.InvariantCulture) },
                UseShellExecute = false
            };
            Process.Start(start);
            // Shutdown runs OnExit, which releases the mutex as this process ends. The new copy
            // waits on this pid, so it asks for the mutex only after that.
            Current.Shutdown();
        }

        // Waits for the process AfterArgument names, at most 30 s.
        private static void WaitForPreviousCopy(string[] args)
        {
            // Needs the flag and a number right after it. [--after, 4321] waits for 4321, while
            // [--after] alone, [--after, x] or no flag returns at once.
            int i = Array.IndexOf(args, AfterArgument);
            if (i < 0 || i + 1 >= args.Length || !int.TryParse(args[i + 1], out int pid))
            {
                return;
            }
            // GetProcessById throws ArgumentException when no process has that pid, which counts
            // as the old copy being gone already. After 30 s this copy carries on anyway; if the
            // old one still holds the mutex, the check in OnStartup then closes this copy.
            try
            {
                using Process previous = Process.GetProcessById(pid);
                if (!previous.WaitForExit(TimeSpan.FromSeconds(30)))
                {
                    Log.Warning("The previous copy ({Pid}) is still running after 30 s", pid);
                }
            }
            catch (ArgumentException)
            {
                // It was gone already.
            }
        }

        // The name of the copy's hold on the data folder.
        internal static string OneCopyName(string dataDirectory) =>
            AgentNames.DesktopLock(dataDirectory);

        /// <summary>
        /// Every service is a singleton, created once per host on first request. configure runs
        /// after all registrations, so whatever it adds comes last and wins over the registrations
        /// above for a single GetService or GetRequiredService.
        /// </summary>
        internal static IHost BuildHost(string[] args, Action<IServiceCollection>? configure = null)
        {
            HostApplicationBuilder builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory,
                // No default configuration sources: the one JSON file is the user's own settings (PlayerSettings).
                DisableDefaults = true
            });

            // Sends the host's ILogger calls to Serilog's static Log.Logger, the one configured in
            // OnStartup.
            builder.Services.AddSerilog();
            builder.Services.AddSingleton(TimeProvider.System);
            builder.Services.AddSingleton<RemoteServices>();

            // The game's operations: each contract resolves to the client RemoteServices creates for it.
            foreach ((Type contract, Type _) in GameServices.Seam)
            {
                // The foreach variable is fresh on each pass, so every factory lambda captures its
                // own contract; the tuple's second type isn't used here. Each client is created on
                // first request, then reused. Naming local binds the call to Create(Type, object), not
                // to Create<T> with T = Type.
                builder.Services.AddSingleton(contract, sp => sp.GetRequiredService<RemoteServices>().Create(contract, local: null));
            }

            // The client's settings sections, each registered on the type it stands under
            // (ClientSettings.Sections) and read from GameSettings.
            builder.Services.AddSingleton<GameSettings>();
            foreach ((string _, Type section) in ClientSettings.Sections)
            {
                // Same pattern: each section type resolves to the object GameSettings.Get returns
                // for it, fetched once on first request.
                builder.Services.AddSingleton(section, sp => sp.GetRequiredService<GameSettings>().Get(section));
            }

            // The options wrappers over the settings instances above.
            builder.Services.AddSingleton<IOptions<TrackingOptions>>(
                sp => Microsoft.Extensions.Options.Options.Create(sp.GetRequiredService<TrackingOptions>()));
            // Options.Create wraps the instance already registered for the type, so code asking
            // for IOptions<T> and code asking for T share one object.
            builder.Services.AddSingleton<IOptions<EconomyOptions>>(
                sp => Microsoft.Extensions.Options.Options.Create(sp.GetRequiredService<EconomyOptions>()));
            // Registers the Fuel member of EconomyOptions under its own type, so that part can be
            // injected without the whole EconomyOptions.
            builder.Services.AddSingleton(sp => sp.GetRequiredService<EconomyOptions>().Fuel);

            // The shared world and the update check.
            builder.Services.AddSingleton<SharedWorld>();
            builder.Services.AddSingleton<Updates>(_ =>
            {
                // The version without its build metadata in the agent.
                var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
                // The user agent takes the version up to its first '+', so a version 2.1.0+abc is
                // sent as 2.1.0. No client-side timeout is set on this HttpClient.
                http.DefaultRequestHeaders.UserAgent.ParseAdd(
                    "CharterInc/" + AppPaths.Version.Split('+')[0]);
                return new Updates(http, _.GetRequiredService<ILogger<Updates>>());
            });
            // Resolves to the same SharedWorld instance rather than creating a second one.
            builder.Services.AddSingleton<ISharedAccounts>(_ =>
                _.GetRequiredService<SharedWorld>());
            builder.Services.AddSingleton<VatsimFeed>();
            builder.Services.AddSingleton<EarthLayersFeed>();
            builder.Services.AddSingleton<FuelGate>();
            builder.Services.AddSingleton<ToastService>();
            builder.Services.AddSingleton<AgentSetup>();
            builder.Services.AddSingleton<Navigator>();
            // This client gets its own HttpClient with a 20 s timeout, unlike the infinite one
            // given to Updates, and the fetcher's address from the player's settings.
            builder.Services.AddSingleton(_ =>
                new BelveRo.Data.SimBriefClient(new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
                    _.GetRequiredService<ILogger<BelveRo.Data.SimBriefClient>>(), PlayerSettings.Load().SimBriefUrl));

            builder.Services.AddSingleton<AppLinks>();

            // The simulator connection and the tablet and ramp links.
            builder.Services.AddSingleton<SimConnectManager>();
            builder.Services.AddSingleton<TabletLinkProcess>();
            // ITabletLink, IRampLink and IStandGate each forward to their concrete singleton. Code
            // using the interface and code using the class, such as StartRampTraffic and OnExit,
            // therefore share one object.
            builder.Services.AddSingleton<ITabletLink>(sp => sp.GetRequiredService<TabletLinkProcess>());
            builder.Services.AddSingleton<EfbBridge>();
            builder.Services.AddSingleton<SimClientService>();
            builder.Services.AddSingleton<ClientMessageLog>();
            builder.Services.AddSingleton<RampLinkProcess>();
            builder.Services.AddSingleton<IRampLink>(sp => sp.GetRequiredService<RampLinkProcess>());

            // The ramp's world and its objects.
            builder.Services.AddSingleton<IRampWorld, RampWorld>();
            builder.Services.AddSingleton<RampObjects>();

            // Ramp traffic.
            builder.Services.AddSingleton<RampTrafficGate>();
            builder.Services.AddSingleton<RampTrafficDriver>();

            // Stands and the stand marshaller.
            builder.Services.AddSingleton<StandGate>();
            builder.Services.AddSingleton<IStandGate>(sp => sp.GetRequiredService<StandGate>());
            builder.Services.AddSingleton<StandService>();
            builder.Services.AddSingleton<StandMarshaller>();

            // The page view models, the shell and the main window are singletons too, so each has
            // one instance for the whole run.
            builder.Services.AddSingleton<LoginViewModel>();
            builder.Services.AddSingleton<NewGameViewModel>();
            builder.Services.AddSingleton<CharterBoardPageViewModel>();
            builder.Services.AddSingleton<TendersPageViewModel>();
            builder.Services.AddSingleton<EventsPageViewModel>();
            builder.Services.AddSingleton<NewsPageViewModel>();
            builder.Services.AddSingleton<SimModelsPageViewModel>();
            builder.Services.AddSingleton<ClientsPageViewModel>();
            builder.Services.AddSingleton<TripPageViewModel>();
            builder.Services.AddSingleton<FleetTripsPageViewModel>();
            builder.Services.AddSingleton<FlightPageViewModel>();
            builder.Services.AddSingleton<FuelPageViewModel>();
            builder.Services.AddSingleton<AirportPageViewModel>();
            builder.Services.AddSingleton<CityPageViewModel>();
            builder.Services.AddSingleton<LedgerPageViewModel>();
            builder.Services.AddSingleton<FinancePageViewModel>();
            builder.Services.AddSingleton<MarketPageViewModel>();
            builder.Services.AddSingleton<MaintenancePageViewModel>();
            builder.Services.AddSingleton<CrewPageViewModel>();
            builder.Services.AddSingleton<FacilitiesPageViewModel>();
            builder.Services.AddSingleton<ReputationPageViewModel>();
            builder.Services.AddSingleton<RankingsPageViewModel>();
            builder.Services.AddSingleton<OperatorPageViewModel>();
            builder.Services.AddSingleton<ReportsPageViewModel>();
            builder.Services.AddSingleton<AnalyticsPageViewModel>();
            builder.Services.AddSingleton<JetStatus>();
            builder.Services.AddSingleton<HomePageViewModel>();
            builder.Services.AddSingleton<FleetPageViewModel>();
            builder.Services.AddSingleton<PilotPageViewModel>();
            builder.Services.AddSingleton<DeveloperToolsViewModel>();
            builder.Services.AddSingleton<RampToolsViewModel>();
            builder.Services.AddSingleton<MarketMonitorViewModel>();
            builder.Services.AddSingleton<SettingsPageViewModel>();
            builder.Services.AddSingleton<QuickSearchViewModel>();
            builder.Services.AddSingleton<ShellViewModel>();
            builder.Services.AddSingleton<MainWindow>();

            configure?.Invoke(builder.Services);
            return builder.Build();
        }

        /// <summary>Logs the version, platform, simulator library, server and collector the run starts with.</summary>
        private static void LogStartup(IServiceProvider services)
        {
            // IsPrivilegedProcess reports whether the process runs elevated.
            Log.Information("Charter Inc {Version} started on {Os}, .NET {Runtime}, elevated: {Elevated}, data folder {DataDirectory}",
                AppPaths.Version, Environment.OSVersion, Environment.Version,
                Environment.IsPrivilegedProcess, AppPaths.DataDirectory);
            Log.Information("SimConnect managed wrapper {WrapperVersion}, native SimConnect.dll present: {NativePresent}",
                SimConnectInfo.ManagedWrapperVersion, SimConnectInfo.NativeDllPresent);
            Log.Information("Shared world at {Server}", services.GetRequiredService<SharedWorld>().ServerUrl);
            // The suffix naming the setting is added only when AppGc.Applied is true.
            Log.Information("The garbage collector: {Mode}{Asked}", GCSettings.LatencyMode, AppGc.Applied ? " (LANNETRO_GC_LOW_LATENCY)" : "");
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Handled is set for every exception, so the dispatcher keeps running; the rest only
            // logs the exception and hands it to UiProblems.
            e.Handled = true;
            // A render failure is logged as fatal once, not again while the restart is under way;
            // UiProblems decides what happens next.
            if (UiProblems.RenderFailed(e.Exception))
            {
                // While _problems.Restarting is true, further render failures aren't logged again,
                // but they still go on to Handle below.
                if (!_problems.Restarting)
                {
                    Log.Fatal(e.Exception, "The window's renderer failed");
                }
            }
            else
            {
                Log.Error(e.Exception, "Unhandled UI exception");
            }
            _problems.Handle(e.Exception, AppPaths.LogDirectory);
        }

        // The close for a renderer failure soon after a restart for one: shows why, then shuts down,
        // with a background thread that ends the process if the shutdown takes over 10 s.
        private static void CloseAfterRenderFailure(string text)
        {
            Log.Fatal("The window's renderer failed again soon after a restart for it: Charter Inc closes rather than start again");
            // The box is wrapped because the failing renderer may keep it from showing; a failure
            // there is logged and the close goes on.
            try
            {
                MessageBox.Show(text, "Charter Inc", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception e)
            {
                Log.Warning(e, "The box saying why Charter Inc closes couldn't be shown");
            }
            // The watchdog starts before Shutdown, which may not return promptly. As a background
            // thread it doesn't keep the process alive if the shutdown finishes first. It flushes
            // the log before Environment.Exit, since the forced exit may skip OnExit's own flush.
            new Thread(() =>
            {
                Thread.Sleep(TimeSpan.FromSeconds(10));
                Log.Warning("The close after the renderer failed again took over 10 s: ended by force");
                Log.CloseAndFlush();
                Environment.Exit(3);
            })
            { IsBackground = true, Name = "Exit after a render failure" }.Start();
            Current.Shutdown(exitCode: 3);
        }

        // Shows a problem in the app's own dialog, or in a MessageBox when that can't be shown.
        private static void ShowProblem(string text)
        {
            try
            {
                // Any exception from AppDialog.Info falls back to a plain MessageBox with the same
                // text.
                AppDialog.Info(text, "OK", true);
            }
            catch (Exception)
            {
                MessageBox.Show(text, "Charter Inc", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // The restart after a render failure, with a background thread that ends the process if the
        // shutdown takes over 10 s.
        private static void RestartAfterRenderFailure()
        {
            Log.Warning("Charter Inc starts again after the renderer failed");
            // Started before Restart, whose Shutdown may hang. The new copy waits up to 30 s for
            // this pid, and this watchdog ends the process with code 3 after 10 s if needed.
            new Thread(() =>
            {
                Thread.Sleep(TimeSpan.FromSeconds(10));
                Log.Warning("The close after the renderer failed took over 10 s: ended by force");
                Log.CloseAndFlush();
                Environment.Exit(3);
            })
            { IsBackground = true, Name = "Exit after a render failure" }.Start();
            try
            {
                // Restart throws when the exe's path is unknown or the new process can't be
                // started. There is then no second copy, so this one logs, flushes and exits at
                // once with code 3.
                Restart();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Couldn't start Charter Inc again after the renderer failed");
                Log.CloseAndFlush();
                Environment.Exit(3);
            }
        }

        // The stand marshaller follows the simulator connection's state.
        private static void StartStandMarshaller(IServiceProvider services)
        {
            SimConnectManager sim = services.GetRequiredService<SimConnectManager>();
            StandMarshaller marshaller = services.GetRequiredService<StandMarshaller>();
            // Set before the first Connection call, so the callback is in place before the
            // marshaller can act.
            marshaller.TurnedOff = MarshallerTurnedOff(services.GetRequiredService<ToastService>());

            // Subscribed before the first call below, so a state change in between is still
            // delivered, and each change passes ClosedBySim along.
            sim.StateChanged += (_, _) =>
                marshaller.Connection(
                    sim.State == SimConnectionState.Connected, sim.ClosedBySim);
            // The current state is pushed once at start-up, with ClosedBySim given as false.
            marshaller.Connection(
                sim.State == SimConnectionState.Connected, false);
        }

        /// <summary>
        /// What the marshaller does when it turns itself off: saves its switch off as the player's own
        /// setting and says so in a toast.
        /// </summary>
        internal static Action<string> MarshallerTurnedOff(ToastService toasts)
        {
            // The closure keeps the ToastService. The reason is the marshaller's own text,
            // followed by a sentence saying whether the switch was saved, and both toasts link to
            // the Connections part of the settings page.
            return reason =>
            {
                if (SavedOff(s => s.StandMarshallerOn = false, "The marshaller"))
                {
                    toasts.Show("The marshaller turned itself off", reason + ". Settings, Connections turns it on again.",
                        typeof(SettingsPageViewModel), "Settings", "Connections");
                }
                else
                {
                    toasts.Show("The marshaller turned itself off", reason + ". Off for this run: its switch couldn't be saved.",
                        typeof(SettingsPageViewModel), "Settings", "Connections");
                }
            };
        }

        /// <summary>
        /// Loads the settings, turns one switch of them off and writes the result back. false when the
        /// settings couldn't be read or written: the caller says the switch is off for this run only.
        /// </summary>
        internal static bool SavedOff(Action<PlayerSettings> off, string feature)
        {
            // Loads the file afresh, so settings saved since start-up are written back unchanged
            // and only the switch changes. Only I/O and access errors are caught; any other
            // exception from Load, the action or Save reaches the caller.
            try
            {
                PlayerSettings settings = PlayerSettings.Load();
                off(settings);
                settings.Save();
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex, "{Feature}'s switch couldn't be saved off", feature);
                return false;
            }
        }

        // Ramp traffic: the driver runs while its gate is on, reading the simulator's state each time.
        private static void StartRampTraffic(IServiceProvider services)
        {
            SimConnectManager sim = services.GetRequiredService<SimConnectManager>();
            RampTrafficGate gate = services.GetRequiredService<RampTrafficGate>();
            ToastService toasts = services.GetRequiredService<ToastService>();
            RampTrafficDriver driver = services.GetRequiredService<RampTrafficDriver>();
            // IsOn, ConesOffered and KeepOnTaxi are delegates, so the driver reads the gate, the
            // stand gate and the settings each time it asks, not a value captured now.
            driver.IsOn = () => gate.On;

            IStandGate standGate = services.GetRequiredService<IStandGate>();
            driver.ConesOffered = () => standGate.ConesOffered;

            // Only with the developer tools on.
            driver.KeepOnTaxi = () => PlayerSettings.Load() is { DeveloperTools: true, RampTrafficKeepOnTaxi: true };
            driver.TurnedOff = reason =>
            {
                // A failure to load or save logs and carries on with the switch off for the rest of this session.
                if (SavedOff(s =>
                {
                    s.RampTrafficOn = false;
                    s.RampTrafficOffReason = reason;
                }, "Ramp traffic"))
                {
                    toasts.Show("Ramp traffic turned itself off", reason + ". Settings, Connections turns it on again.",
                        typeof(SettingsPageViewModel), "Settings", "Connections");
                }
                else
                {
                    toasts.Show("Ramp traffic turned itself off", reason + ". Off for this run: its switch couldn't be saved.",
                        typeof(SettingsPageViewModel), "Settings", "Connections");
                }
            };

            // Each call builds a new RampSimNow from the connection's current values: connected,
            // closed by the simulator, simulator running, and the latest sample.
            driver.Start(() => new RampSimNow(
                sim.State == SimConnectionState.Connected, sim.ClosedBySim, sim.SimRunning, sim.LatestSample));
        }

        // The last pipe message the tablet was sent, when the last run left one behind.
        private static string? ReadTrail(string file) => SimConnectManager.ReadTrail(file);

        protected override void OnExit(ExitEventArgs e)
        {
            // The ramp driver and ramp link go first, then the tablet link, all before the host
            // stops. GetService with ?. lets this run when _host is still null after an early
            // close.
            Log.Information("Charter Inc exiting with code {ExitCode}", e.ApplicationExitCode);
            _host?.Services.GetService<RampTrafficDriver>()?.Dispose();
            _host?.Services.GetService<RampLinkProcess>()?.Dispose();
            // Ends the tablet link before the host stops.
            _host?.Services.GetService<TabletLinkProcess>()?.Dispose();

            // Cleared only after the link ends: a leftover file marks a run that didn't end.
            try
            {
                // Deleted only here, so a run that never reaches OnExit leaves the file for the
                // next start to find. File.Delete raises no error for a missing file, and I/O or
                // access errors are ignored.
                File.Delete(Path.Combine(AppPaths.LogDirectory, TabletTrailFile));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // StopAsync's cancellation token is given a 5 s timeout, and the stop is waited on
            // synchronously on this thread.
            _host?.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            _host?.Dispose();
            // Released after the host is disposed, so the data folder stays claimed until every
            // service has stopped. ReleaseMutex must run on the thread that took the mutex, the
            // one that ran OnStartup.
            _oneCopy?.ReleaseMutex();
            _oneCopy?.Dispose();
            // Flushed last so entries written while stopping reach the file.
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
