/*
 * Registers the process with Windows so that it is started again after a crash or a hang. There is
 * no command line, and the flags leave out the restarts that follow an update or a reboot. The
 * outcome goes to the static Serilog logger, and a missing API is logged and skipped.
 */
using System.Runtime.InteropServices;
using Serilog;

namespace BelveRo.App;

/// <summary>
/// Asks Windows to start Charter Inc again when it crashes or hangs.
/// </summary>
internal static class RestartAfterCrash
{
    /// <summary>RESTART_NO_PATCH: no restart when an update ends the process.</summary>
    private const int RestartNoPatch = 0x4;

    /// <summary>RESTART_NO_REBOOT: no restart when Windows reboots.</summary>
    private const int RestartNoReboot = 0x8;

    /// <summary>
    /// The result comes back as an HRESULT, so no last error is kept. The search-path attribute
    /// loads kernel32 only from System32.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = false, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int RegisterApplicationRestart(string? commandLine, int flags);

    public static void Register()
    {
        try
        {
            // A null command line restarts the process with no arguments. The flags combine as 0x4
            // | 0x8 = 0xC.
            int hr = RegisterApplicationRestart(null, RestartNoPatch | RestartNoReboot);
            // Zero is success. Any other value is logged as eight hex digits.
            if (hr == 0)
                Log.Information("Windows starts Charter Inc again if it crashes or hangs");
            else
                Log.Warning("Windows wouldn't start Charter Inc again after a crash (0x{Result:X8})", hr);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // A best-effort extra, never worth the start-up.
            Log.Warning(ex, "Windows can't start Charter Inc again after a crash here");
        }
    }
}
