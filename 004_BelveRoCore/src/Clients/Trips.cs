namespace BelveRo.Core.Clients;

/// <summary>
/// The trip sheet — the second door's terms, as the
/// client's assistant reads them: aircraft, bases, crew, minders,
/// cabin rate, car, the wish. Nothing here is written
/// down yet when it exists — it becomes records when the charter
/// commits, and until the day it is promises.
/// </summary>
public sealed record TripSheet(
    string Registration,
    string Model,
    string DepartureFbo,
    string ArrivalFbo,
    string Captain,
    DateTime DepartsUtc,
    int Pax,
    string Catering,
    bool Car,
    string? Wish = null,
    /// <summary>
    /// A minder too many for the mount: how many to
    /// add. A sheet, not a mount — charter again for exactness.
    /// </summary>
    int? PartyChange = null);

/// <summary>
/// What the confirmation mailbox holds: the trip
/// sheet waiting to be opened — or seen through. State, client's
/// words throughout: "waiting" unopened, "on the desk" opened —
/// the Tower's words; "too far away" a cancellation that can
/// still come to the appeal, "released" the urgent leg's kept
/// parting. Outcome strings for the losses; null while a trip
/// holds.
/// </summary>
public sealed record ConfirmationView(
    Guid TripId,
    string State,
    string ToName,
    bool ToAssistant,
    DateTime? OpensUtc,
    DateTime? SentUtc,
    TripSheet Sheet,
    string? Reply,
    string? Line,
    string? Why);
