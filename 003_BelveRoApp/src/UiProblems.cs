/*
 * What the window does with an exception nothing else caught. A failure of WPF's render thread
 * (RenderFailed) can't be lived with: the first one restarts the program, leaving a marker with
 * the time in the data folder; one that comes again within AgainWithin of a marked restart closes
 * the program instead, saying why, rather than restart in a loop. Any other exception is shown
 * once per distinct message, with where the log is. The callbacks do the showing, restarting and
 * closing (the App's, with their watchdogs).
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace BelveRo.App;

/// <summary>Handles the window's unhandled exceptions.</summary>
public sealed class UiProblems(Action<string> show, Action restart, TimeProvider? time, string restartMarker, Action<string> close)
{
    /// <summary>A render failure this soon after a restart for one closes the program.</summary>
    public static readonly TimeSpan AgainWithin = TimeSpan.FromMinutes(5);

    /// <summary>The HRESULT of WPF's UCEERR_RENDERTHREADFAILURE.</summary>
    private const int RenderThreadFailure = unchecked((int)0x88980406);

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly HashSet<string> _shown = [];

    /// <summary>A restart for a render failure is under way.</summary>
    public bool Restarting { get; private set; }

    /// <summary>Whether the exception is WPF's render thread failing.</summary>
    public static bool RenderFailed(Exception exception)
    {
        for (Exception? e = exception; e is not null; e = e.InnerException)
        {
            if (e is COMException { HResult: RenderThreadFailure }
                || e.Message.Contains("UCEERR_RENDERTHREADFAILURE", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    public void Handle(Exception exception, string logDirectory)
    {
        if (!RenderFailed(exception))
        {
            // The same problem again says nothing new.
            if (_shown.Add(exception.GetType().FullName + ":" + exception.Message))
                show($"Something went wrong: {exception.Message}\n\nCharter Inc carries on. The log is in {logDirectory}.");
            return;
        }
        if (Restarting) return;

        var now = _time.GetUtcNow().UtcDateTime;
        if (LastRestart() is { } last && now - last < AgainWithin)
        {
            Restarting = true;
            close("The window's drawing failed again soon after Charter Inc started again for it, so it closes now. "
                + $"Updating the graphics driver usually helps. The log is in {logDirectory}.");
            return;
        }
        Restarting = true;
        try { File.WriteAllText(restartMarker, now.ToString("O", CultureInfo.InvariantCulture)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        restart();
    }

    private DateTime? LastRestart()
    {
        try
        {
            return File.Exists(restartMarker)
                && DateTime.TryParse(File.ReadAllText(restartMarker), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                ? at : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
