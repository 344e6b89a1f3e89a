/*
 * Marks the desktop as running by holding a named mutex whose name comes from the data and account
 * directories. Signal and Clear share one lock, so the held mutex and its name always change
 * together.
 */
using System.Threading;

namespace BelveRo.App;

/// <summary>
/// The machine's desktop announces itself to anything of this product already running on it by
/// holding a named mutex. The system releases the mutex when the process ends, so a crash leaves
/// nothing to recover from.
/// </summary>
internal static class DesktopReadiness
{
    /// <summary>
    /// Guards _held and _name as a pair across threads.
    /// </summary>
    private static readonly Lock Gate = new();

    private static Mutex? _held;
    private static string? _name;

    /// <summary>
    /// Say the machine's desktop is here, creating the flag the first time and renaming it when the
    /// data or account directory changes; saying it again with the same name while still holding it
    /// does nothing.
    /// </summary>
    public static void Signal(string dataDirectory, string accountDirectory)
    {
        string name = AgentNames.DesktopReady(dataDirectory, accountDirectory);

        using (Gate.EnterScope())
        {
            // Same name and still held: nothing changes, so repeated signals don't recreate the
            // mutex.
            if (_name == name && _held != null)
            {
                return;
            }

            // The old mutex is disposed before the new one is made, so at most one is held after a
            // name change. The mutex is created without ownership; holding a handle to the name is
            // the signal.
            _held?.Dispose();
            _held = new Mutex(false, name);
            _name = name;
        }
    }

    /// <summary>The machine has no desktop now: the flag is released.</summary>
    public static void Clear()
    {
        using (Gate.EnterScope())
        {
            // With nothing held, this just leaves both fields null.
            _held?.Dispose();
            _held = null;
            _name = null;
        }
    }
}
