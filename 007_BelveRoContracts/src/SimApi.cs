namespace BelveRo.Contracts;

/// <summary>One cabin leg in a pitched block hour: whether it carries
/// passengers, the headcount and catering plan, and whether it
/// staffs a galley/attendant. Record, for value equality like the rest of the file.</summary>
public sealed record SimCabinLeg(bool Passengers, int Pax,
    string Catering, bool Galley, bool Attendant);

// ================================================================
//  Headless sim API
//  Small integration surfaces so flight tests can drive the sim
//  headless. Records for value-equality on the JSON round-trip.
// ================================================================

/// <summary>Scripted PIREP answer for headless tests.</summary>
public sealed record SimPressAnswer(bool Ok, string Text);

// ================================================================
//  Web-surface simulator API
//  The PIREP checklist surfaces as web buttons. Records for
//  value-equality on the JSON round-trip.
// ================================================================

/// <summary>
/// One pilot action during a webflight: an action, with an optional
/// choice answering a prompt and an optional target line.
/// </summary>
public sealed record WebFlightPress(string Action,
    string? Choice = null, string? Target = null);

/// <summary>The resolved answer to a webflight press, with its tone.</summary>
public sealed record WebFlightPressAnswer(bool Ok, string Text,
    string Tone);

/// <summary>
/// A SimBrief name used to load a stored flight plan.
/// </summary>
public sealed record WebSimBriefName(string Name);

// ================================================================
//  Operations Board wire-up
//  The backend returning listings to the Board UI.
// ================================================================

/// <summary>One claimable listing as the website renders it: the job itself,
/// how far away it is, where a reposition would start from and how long it is,
/// any schedule clash, the buyer's loyalty, trips flown together, and whether
/// it is a direct offer.</summary>
public sealed record BoardJobResponse(JobResponse Job, double? AwayNm,
    string? RepositionFromIcao, double RepositionNm, string? Clash,
    double? Loyalty, int? TripsFlownTogether, bool DirectOffer);

/// <summary>The Operations Board: listings for the player's fleet
/// (Problem set when there's no fleet to field a listing).</summary>
public sealed record BoardResponse(
    System.Collections.Generic.IReadOnlyList<BoardJobResponse> Jobs,
    string? Problem);
