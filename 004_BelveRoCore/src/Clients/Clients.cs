/*
 * Defines client word-of-mouth and undercut states plus string keys for style effects. Each enum's
 * first member is its default(T) value.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Inflight;

namespace BelveRo.Core.Clients;

public enum WordKind { None, Great, Bad }

public enum UndercutKind { Booking, Regular }

public enum UndercutStatus
{
    Open, Declined, Matched, Won, Lost, Walked, Failed, Lapsed
}

/// <summary>
/// Each key's value is spelled exactly as its name, so it equals nameof of that constant. Const
/// values are copied into referencing assemblies when they compile, so changing one means
/// rebuilding those assemblies.
/// </summary>
public static class StyleEffect
{
    public const string Gain = "Gain";
    public const string Fade = "Fade";
    public const string Comfort = "Comfort";
    public const string Upgrade = "Upgrade";
    public const string Lead = "Lead";
    public const string Changes = "Changes";
    public const string Courted = "Courted";
    public const string Looking = "Looking";
    public const string UndercutPoints = "UndercutPoints";
    public const string Late = "Late";
    public const string Remedy = "Remedy";
    public const string Notes = "Notes";
    public const string Referrals = "Referrals";
    public const string Cancel = "Cancel";
}
