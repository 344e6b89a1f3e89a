/*
 * Defines the simulator-client messages: two accepted client kinds and a check against them, a
 * connection's registration of its kind and version, the reply saying who holds the simulator, and
 * a review request with an optional note.
 */
namespace BelveRo.Contracts;

/// <summary>
/// The client kinds a simulator connection can declare.
/// </summary>
public static class SimClientKinds
{
    /// <summary>
    /// Known matches these values exactly and case-sensitively, so "Desktop" is not a known kind.
    /// </summary>
    public const string Desktop = "desktop";
    /// <summary>
    /// Any other string, including null, makes Known return false.
    /// </summary>
    public const string Agent = "agent";

    /// <summary>Whether the kind names one of the known client kinds.</summary>
    public static bool Known(string kind) => kind is Desktop or Agent;
}

/// <summary>
/// A simulator connection's registration of what it is: its kind, version and whether it
/// runs on a tablet.
/// </summary>
public sealed record SimRegister(
    string Kind,
    string Version,
    bool Tablet,
    string? Look = null,
    bool Stands = true,
    string? SimBrief = null);

/// <summary>
/// Who holds the simulator. <see cref="HolderSim"/> may be left unset.
/// </summary>
public sealed record SimRegistration(
    bool Holds,
    string? HeldBy,
    bool TabletFrames,
    bool CabinOnServer,
    int PresenceSeconds,
    bool? HolderSim = null);

/// <summary>
/// A review request, carrying a note.
/// </summary>
public sealed record ReviewRequest(string? Note);
