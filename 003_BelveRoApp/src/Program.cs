/*
 * Picks what the process runs from its arguments. When they match the Ramp link, or else the
 * tablet link, that link runs on its own with the process stepped aside, and the process exits
 * with the link's code. Otherwise the splash shows and the WPF application runs until it shuts
 * down.
 */
using System.Windows;

namespace BelveRo.App;

/// <summary>
/// Entry point. Shows the splash, then hands control to WPF.
/// </summary>
public static class Program
{
    /// <summary>
    /// Entry point. Arguments that name one of the links a running copy opens itself run that link
    /// instead of the window.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        (string Url, int Token)? link = BelveRo.App.Ramp.RampLinkHost.Arguments(args);
        // The Ramp link is checked first, so arguments that both hosts would accept run the Ramp
        // link.
        if (link != null)
            return Link("Ramp link", () => BelveRo.App.Ramp.RampLinkHost.Run(link.Value.Url, link.Value.Token));
        (string Url, int Token)? tablet = BelveRo.App.Efb.TabletLinkHost.Arguments(args);
        if (tablet != null)
            return Link("Tablet link", () => BelveRo.App.Efb.TabletLinkHost.Run(tablet.Value.Url, tablet.Value.Token));

        // The splash first of all, before the host and the WPF resources have loaded.
        new SplashScreen("assets/splash.png").Show(true);

        // The splash above was shown with auto-close, so WPF closes it once the app's first window
        // has loaded. Run blocks until shutdown and returns the exit code.
        App app = new();
        app.InitializeComponent();
        return app.Run();
    }

    private static int Link(string who, Func<int> run)
    {
        // Before the link's host starts.
        AppGc.Apply();
        // This logs to links.log, not to the main process's logger.
        ProcessPower.StepAsideLink(who);
        int code = run();
        // The link's host can leave foreground threads behind: Environment.Exit ends the process anyway.
        Environment.Exit(code);
        // This is never reached because Exit ends the process; it only satisfies the int return
        // type.
        return code;
    }
}
