/*
 * Changes how Windows schedules this process and whichever thread calls in, through kernel32's
 * power-throttling and priority calls. The thread methods set the execution-speed bit in
 * ControlMask with a zero StateMask, which opts the calling thread out of throttling.
 * RaiseThisThread also lifts that thread to time-critical priority. StepAside changes the whole
 * process: it sets the priority class and then either sets both bits to opt in, or clears both to
 * hand the choice back to Windows. Every call fills the same three-field struct with the current
 * version and passes it by ref with its marshalled size. StepAsideLink sends StepAside's messages
 * to a logger that appends to links.log instead of the main log.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace BelveRo.App;

/// <summary>
/// Asks Windows not to bother with <i>BelveRo</i> while it sits in the background, and to
/// keep the window's thread quick while it does not.
/// </summary>
/// <remarks>
///   None of it is vital. Any failure is logged and start-up carries on unthrottled.
/// </remarks>
public static class ProcessPower
{
    /// <summary>PROCESS_POWER_THROTTLING_STATE</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottlingState
    {
        /// <summary>Always <see cref="ThrottlingCurrentVersion"/>.</summary>
        public uint Version;

        /// <summary>Which bits to control: <see cref="ThrottlingExecutionSpeed"/> only.</summary>
        public uint ControlMask;

        /// <summary>Zero to <i>not</i> throttle, the bit is set to throttle.</summary>
        public uint StateMask;
    }

    /// <summary>PROCESS_POWER_THROTTLING_EXECUTION_SPEED</summary>
    private const uint ThrottlingExecutionSpeed = 0x1;

    /// <summary>PROCESS_POWER_THROTTLING_CURRENT_VERSION</summary>
    private const uint ThrottlingCurrentVersion = 1;

    /// <summary>THREAD_INFORMATION_CLASS = ThreadPowerThrottling</summary>
    private const int ThreadPowerThrottling = 3;

    /// <summary>
    /// The handle returned here always means the calling thread, so every thread method below acts
    /// on whoever calls it, and the handle needs no closing.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentThread();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetThreadInformation(
        nint thread, int informationClass, ref PowerThrottlingState information, int size);

    /// <summary>
    /// The struct goes in with only its version set and comes back with both masks filled in place.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetThreadInformation(
        nint thread, int informationClass, ref PowerThrottlingState information, int size);

    // THREAD_PRIORITY_TIME_CRITICAL
    private const int ThreadPriorityTimeCritical = 15;

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetThreadPriority(nint thread, int priority);

    /// <summary>PROCESS_INFORMATION_CLASS = ProcessPowerThrottling</summary>
    private const int ProcessPowerThrottling = 4;

    /// <summary>
    /// Like GetCurrentThread, this returns a handle that always means the current process and needs
    /// no closing.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessInformation(
        nint process, int informationClass, ref PowerThrottlingState information, int size);

    /// <summary>
    /// Lets this window's thread <i>finish</i> at once: it pulls itself out of efficiency mode so
    /// Windows stops scheduling it as background work, and raises its scheduling priority to the
    /// highest it can hold inside its priority class.
    /// </summary>
    public static void RaiseThisThread()
    {
        // Only a missing DLL or entry point is caught here, and the method returns nothing, so
        // callers can't tell whether either setting took.
        try
        {
            SetThreadPriority(GetCurrentThread(), ThreadPriorityTimeCritical);
            // ControlMask names the speed bit as the one being decided and StateMask 0 decides it
            // as not throttled. For example, control 1 with state 0 means opted out.
            PowerThrottlingState state = new() { Version = ThrottlingCurrentVersion, ControlMask = ThrottlingExecutionSpeed, StateMask = 0 };
            SetThreadInformation(GetCurrentThread(), ThreadPowerThrottling, ref state, Marshal.SizeOf<PowerThrottlingState>());
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // No such entry point, nothing to unthrottle, nothing lost.
        }
    }

    /// <summary>
    /// Pulls this window's thread out of efficiency mode, leaving its priority as it is.
    /// </summary>
    /// <returns>Whether Windows took it.</returns>
    public static bool KeepThisThreadQuick(ILogger? logger = null)
    {
        try
        {
            PowerThrottlingState state = new() { Version = ThrottlingCurrentVersion, ControlMask = ThrottlingExecutionSpeed, StateMask = 0 };
            bool ok = SetThreadInformation(GetCurrentThread(), ThreadPowerThrottling, ref state, Marshal.SizeOf<PowerThrottlingState>());
            // The error is read straight after the call, before any logging can run other calls
            // that overwrite it. SetLastError on the import is what keeps it available.
            int lastError = ok ? 0 : Marshal.GetLastWin32Error();

            if (ok)
                logger?.LogInformation("The window's thread is kept out of efficiency mode");
            else
                logger?.LogWarning("The window's thread wasn't kept out of efficiency mode: Win32 error {Error}", lastError);
            // This is true only when Windows accepted the setting. Both a refused call and a
            // missing entry point give false.
            return ok;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // A Windows without the entry point is logged as information, not as a warning,
            // because nothing can be done there.
            logger?.LogInformation("The window's thread can't be kept out of efficiency mode on this Windows");
            return false;
        }
    }

    /// <summary>For the throttling diagnostics: has this window's thread pulled itself back, or not.</summary>
    internal static (bool control, bool state)? ThisThreadsThrottling()
    {
        // Only Version goes in. The result is (control, state): after KeepThisThreadQuick it reads
        // (true, false), null means the query failed, and (false, false) means Windows still
        // decides.
        PowerThrottlingState state = new() { Version = ThrottlingCurrentVersion };
        return GetThreadInformation(GetCurrentThread(), ThreadPowerThrottling, ref state, Marshal.SizeOf<PowerThrottlingState>())
            ? ((state.ControlMask & ThrottlingExecutionSpeed) != 0, (state.StateMask & ThrottlingExecutionSpeed) != 0)
            : null;
    }

    /// <summary>
    /// <see cref="StepAside"/> for the Ramp link and the tablet link, which log into their own file
    /// <i>links.log</i>.
    /// </summary>
    public static void StepAsideLink(string who) => StepAside(step: true, new LinkNote(who));

    /// <summary>Steps the process aside, or brings it back.</summary>
    /// <remarks>
    ///   Stepping aside means the BelowNormal priority class and efficiency mode; coming back means
    ///   the Normal class, with the throttling decision left to Windows again.
    /// </remarks>
    public static void StepAside(bool step, ILogger? logger = null)
    {
        try
        {
            using Process process = Process.GetCurrentProcess();
            // Stepping aside sets BelowNormal, and coming back sets Normal, whatever class the
            // process had before.
            process.PriorityClass = step ? ProcessPriorityClass.BelowNormal : ProcessPriorityClass.Normal;

            // Stepping aside gives control 1 and state 1, which asks for throttling. Coming back
            // gives control 0 and state 0, which takes no decision, so Windows decides again.
            PowerThrottlingState state = new() { Version = ThrottlingCurrentVersion, ControlMask = step ? ThrottlingExecutionSpeed : 0, StateMask = step ? ThrottlingExecutionSpeed : 0 };
            bool ok = SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, Marshal.SizeOf<PowerThrottlingState>());
            int lastError = ok ? 0 : Marshal.GetLastWin32Error();

            if (!ok)
                logger?.LogWarning("Efficiency mode wasn't set ({Step}): Win32 error {Error}", step, lastError);
            else
                logger?.LogInformation("The app {State}", step ? "stepped aside (BelowNormal, efficiency mode)" : "is back to its normal priority");
        }
        catch (Exception ex)
        {
            // Any exception is caught, including one from setting PriorityClass, so a failed
            // change never reaches the caller.
            logger?.LogWarning(ex, "The process priority wasn't changed");
        }
    }

    /// <summary>
    /// A little logger for the links, which log into the links file and never disturb the logger the
    /// main process has set up.
    /// </summary>
    private sealed class LinkNote(string who) : ILogger
    {
        /// <summary>
        /// Scopes aren't kept and every level counts as enabled, so each message is written
        /// whatever its level.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            try
            {
                // The directory is created on every message; this does nothing once it exists.
                Directory.CreateDirectory(AppPaths.LogDirectory);
                string path = Path.Combine(AppPaths.LogDirectory, "links.log");
                // Each line holds a UTC timestamp ending in Z, the link's name, the formatted
                // message and any exception's message. Failures are swallowed so logging can never
                // throw back into StepAside.
                File.AppendAllText(path, $"{AppClock.UtcNow:yyyy-MM-dd HH:mm:ss}Z {who}: {formatter(state, exception)}{(exception == null ? "" : " " + exception.Message)}{Environment.NewLine}");
            }
            catch (Exception) { }
        }
    }
}
