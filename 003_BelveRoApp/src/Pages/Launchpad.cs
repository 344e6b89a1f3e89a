/*
 * Holds the display rows for the day-screen lists. Fixed rows are immutable records. The two
 * picker rows are observable objects whose picked or riding flag can change while bound and raises
 * change notifications, so the seal redraws. LateRemedyRow works out whether it can be taken, and
 * which note it shows, from whether a blocking reason was supplied. RiderChoice starts from the
 * riding state its creator passes in.
 */
using BelveRo.Core.Finance;
using BelveRo.Core.Fleet;
using BelveRo.Core.Reputation;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>
/// One row in the mechanics of the dossier's step-2 panel — a win drawn for the day, and, later,
/// the effect of pressing a remedy. Lays into pixels in the presentation layer's rendering half;
/// carries no window of its own. The tone is what the row is *about*: positive, negative, or the
/// neutral paper of that day's notice (a pending effect, the state of a machine).
/// </summary>
public sealed record HappeningChoiceRow(string Choice, string Label, string Effect, bool IsDefault);

/// <summary>
/// A label/value row on a specialist pane — a crew member, a registration, a company's planes.
/// Tone is an automation-law colour (a state colours positive, a problem negative → red).
/// </summary>
public sealed record LateRow(string Label, string Value, string Tone = "");

/// <summary>
/// A remedy a reputation fixes — the reliever of a felt recent loss, shown under the Facility's
/// Fixes pane. Picked specifics are mechanics this gate chews (<see cref="IsPicked"/>); the label,
/// the price, the effect and a note are painted paper (ACTION.06a).
/// </summary>
public sealed partial class LateRemedyRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The blocked parameter is declared non-nullable but is stored in a nullable property. Callers
    /// pass null to mean the remedy can be taken; any non-null string marks it unavailable.
    /// </summary>
    public LateRemedyRow(string key, string label, string price, string effect, string? blocked = null)
    {
        Key = key;
        Label = label;
        Price = price;
        Effect = effect;
        Blocked = blocked;
    }

    /// <summary>
    /// Key travels separately from Label, so the displayed wording can differ from the value used
    /// to identify the remedy.
    /// </summary>
    public string Key { get; }
    public string Label { get; }
    public string Price { get; }
    public string Effect { get; }
    /// <summary>Why it cannot be taken, or <see langword="null"/> when it can.</summary>
    public string? Blocked { get; }
    /// <summary>
    /// This is derived on each read from Blocked alone, so it can never disagree with the stored
    /// reason.
    /// </summary>
    public bool Available => Blocked is null;
    /// <summary>
    /// The blocking reason replaces the effect text. For example, Blocked "Hangar full" gives Note
    /// "Hangar full", while a null Blocked gives the Effect text.
    /// </summary>
    public string Note => Blocked ?? Effect;

    /// <summary>Whether the player has picked it this visit — draws the wax seal.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    public partial bool IsPicked { get; set; }
}

/// <summary>The day's stand picture as one row: the stand, whose, how long, the price and the state.</summary>
public sealed record StandRowView(
    BelveRo.Core.Airports.StandRow Row,
    string Label,
    string Kind,
    string Size,
    string ToFbo,
    string State,
    bool CanPick,
    bool Chosen);

/// <summary>
/// A rider a crew-plane row may take along. Its <see cref="IsRiding"/> paints the wax seal:
/// one click takes them, a second leaves them.
/// </summary>
public sealed partial class RiderChoice : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The toolkit generates the public IsRiding property from this field. Its setter raises the
    /// change notification that redraws the seal.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isRiding;

    public RiderChoice(Guid crewId, string name, string at, bool there, bool riding)
    {
        CrewId = crewId;
        Name = name;
        At = at;
        There = there;
        // This assigns the backing field directly, so the starting state skips the generated
        // setter and raises no change notification.
        _isRiding = riding;
    }

    /// <summary>
    /// CrewId identifies the rider independently of the displayed Name and At text.
    /// </summary>
    public Guid CrewId { get; }
    public string Name { get; }
    public string At { get; }
    /// <summary>In the cockpit already, as a co-pilot would be.</summary>
    public bool There { get; }
}

/// <summary>
/// An undercut's reply — the strategist's proposed paper, and the time it costs when it is
/// sent (ACTION.11b). The bound spelling of the repair; the mechanic is the pick, the spend
/// and the word that draws the wax seal.
/// </summary>
public sealed record UndercutChoice(Guid Id, string Text);
