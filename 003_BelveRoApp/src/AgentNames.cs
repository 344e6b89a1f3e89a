/*
 * Builds the names of the kernel objects the desktop and the agent share from a data folder and,
 * for per-pilot names, an account folder, each hashed to 16 hex characters. Every name starts from
 * DesktopLock, so all objects for one data folder share a prefix and differ only by suffix. The
 * checks only open mutexes that already exist, and AskAgentToQuit only opens an existing event and
 * sets it, so nothing here ever creates one.
 */
using System.Security.Cryptography;
using System.Text;

namespace BelveRo.App;

// The names the agent and the desktop agree on, so the installer can tell who it is shutting
// down and so the desktop can tell whether the sim side is already there.
//
// Mutexes distinguish a running agent from a crashed one. A Mutex is owned by a handle the
// process holds; the kernel releases it when the process exits, however it exits. That is why
// this is not a PID file: PIDs are recycled.
internal static class AgentNames
{
    // The agent's executable.
    public const string Exe = "SolreVoAgent.exe";

    // The desktop's own running copy. Per data folder, so two installs on one PC are independent.
    public static string DesktopLock(string dataDirectory) => @"Local\BelveRo-" + Hash(dataDirectory);

    // The desktop's running copy for one pilot: per data folder, and per account signed in there.
    // One data folder can hold several pilots, so a second window signed in as someone else is
    // not taken for the copy that is already open.
    public static string DesktopReady(string dataDirectory, string accountDirectory) =>
        DesktopLock(dataDirectory) + "-ready-" + Hash(accountDirectory);

    /// <summary>
    /// True while a mutex by this name exists, or while one exists that this account may not open.
    /// </summary>
    public static bool DesktopReadyFor(string dataDirectory, string accountDirectory) =>
        Held(DesktopReady(dataDirectory, accountDirectory));

    // The agent's own life. One agent per data folder.
    public static string AgentLock(string dataDirectory) => DesktopLock(dataDirectory) + "-agent";

    // Asking the agent to come down through the window's Exit rather than killing it outright.
    public static string AgentQuit(string dataDirectory) => DesktopLock(dataDirectory) + "-agent-quit";

    public static bool AgentRunning(string dataDirectory) => Held(AgentLock(dataDirectory));

    // The agent, holding a flight open for a pilot: per data folder, and per account it heard.
    public static string AgentFlight(string dataDirectory, string accountDirectory) =>
        AgentLock(dataDirectory) + "-flight-" + Hash(accountDirectory);

    public static bool AgentFlyingFor(string dataDirectory, string accountDirectory) =>
        Held(AgentFlight(dataDirectory, accountDirectory));

    /// <summary>
    /// Shares its name with the prefix of every other name here, but it is a separate mutex;
    /// AgentRunning does not imply this is true.
    /// </summary>
    public static bool DesktopRunning(string dataDirectory) => Held(DesktopLock(dataDirectory));

    // Asks the agent on this data folder to come down, by signalling its quit event.
    // Returns whether there was an agent to ask, so the caller can start it again afterwards in
    // the same data folder.
    public static bool AskAgentToQuit(string dataDirectory)
    {
        try
        {
            // No event by that name means no agent is listening, and that is reported as false.
            if (!EventWaitHandle.TryOpenExisting(AgentQuit(dataDirectory), out var quit)) return false;

            // Returns as soon as the event is set. Nothing here waits for the agent to exit.
            using (quit) quit.Set();
            return true;
        }
        // Nothing there to ask, or one this PC's administration will not let us ask.
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }

    // Path.GetFullPath, not the raw string: the same folder is spoken of as
    // C:\BelveRo, C:\BelveRo\ and C:/BelveRo/. They are one agent.
    // Case-folded because NTFS is: SHA256 over the raw case is a second agent for the same disk.
    private static string Hash(string folder)
    {
        // Example: C:/BelveRo/ becomes C:\BelveRo\ through GetFullPath, the trim gives C:\BelveRo,
        // and upper-casing gives C:\BELVERO, the same text that c:\belvero produces.
        var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        // Only the first 16 hex characters, 64 bits of the hash, go into the name, so it has a
        // fixed length whatever the path.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full))).Substring(0, 16);
    }

    // OpenExisting rather than create-and-see: looking must not itself become the agent.
    private static bool Held(string name)
    {
        try
        {
            if (!Mutex.TryOpenExisting(name, out var mutex)) return false;

            // The handle is closed at once because only its existence was needed. Keeping it open
            // would keep the name alive after its owner exits.
            mutex.Dispose();
            return true;
        }
        // The agent can be running as a different account from this window. The mutex still
        // exists; the kernel is refusing us, which is not the same as it being free, so it must
        // read as running or the window would start a second copy for that other logon.
        catch (UnauthorizedAccessException) { return true; }
    }
}
