/*
 * Gathers every error code the service returns into flat string constants with no logic. Each
 * value is its field name in upper snake case, for example SignInAgain gives "SIGN_IN_AGAIN", and
 * no two values repeat. The values are literals, not nameof, so a field can be renamed without
 * changing the wire, while editing a literal changes what clients receive. Because these are const
 * fields, C# copies each value into every assembly that uses it at compile time, so a changed
 * value reaches a consumer only after that consumer is rebuilt.
 */
namespace BelveRo.Contracts;

/// <summary>
/// The stable set of error codes — sessions and clients branch on these, never
/// on messages. Values match the wire's Constants.cs ErrorCode
/// (the pilot-actionable codes the apps branch on: sign-in, session recovery,
/// locked out, confirm, two-factor, port-down honesty).
/// </summary>
public static class ErrorCodes
{
    /// <summary>Create-sign-in username already taken.</summary>
    public const string CompanyExists = "COMPANY_EXISTS";

    /// <summary>
    /// Has no note here, so the string "NO_COMPANY" is its whole contract. It shares the word
    /// COMPANY with "COMPANY_EXISTS" and "INVALID_COMPANY", but the three have no common prefix or
    /// suffix. A client that handles all three must therefore compare each whole value, not a
    /// fragment. Short general codes in this set, such as "INVALID", "BUSY" and "NOT_FOUND", follow
    /// the same rule: they are told apart only by exact text.
    /// </summary>
    public const string NoCompany = "NO_COMPANY";

    /// <summary>Create-sign-in home-base code isn't on the airport list.</summary>
    public const string HomeBaseUnknown = "HOME_BASE_UNKNOWN";

    /// <summary>Create-sign-in username is empty or over 40 characters.</summary>
    public const string InvalidCompany = "INVALID_COMPANY";

    /// <summary>Create-sign-in livery (code or name) is already taken.</summary>
    public const string CodeTaken = "CODE_TAKEN";

    /// <summary>SetInterests — the slug isn't on this sim's world's active regions.</summary>
    public const string NoSuchRegion = "NO_SUCH_REGION";

    /// <summary>Create-sign-in — the ICAO home base isn't on this sim's world (or is paused out) — the world-activity picker remains the guard; the picker supplies the values.</summary>
    public const string NoSuchAirport = "NO_SUCH_AIRPORT";

    /// <summary>RefundBreach — the breach id isn't one the system charged / nothing to refund.</summary>
    public const string NoSuchEvent = "NO_SUCH_EVENT";

    /// <summary>SubmitOrder — the order id matches no ranking level on the requesting company's aircraft model.</summary>
    public const string NoSuchRanking = "NO_SUCH_RANKING";

    /// <summary>GetFleetProfile — the tail isn't a fleet tail (error-codes audit: a missing artefact is not a refusal — the list/folder precedent).</summary>
    public const string NoSuchProfile = "NO_SUCH_PROFILE";

    /// <summary>GetFleetProfile — the tail exists but its fleet record opted out of the .acb tour by name (the FleetTailDto.Profile refusal typology, carried sessionless).</summary>
    public const string NotShared = "NOT_SHARED";

    /// <summary>FetchBids — the bid job isn't the requesting company's (error-codes audit: JOB_GONE belongs to a 404, an honest value match).</summary>
    public const string JobGone = "JOB_GONE";

    /// <summary>FetchBids — the (company, sim) FetchBids cooldown is still running.</summary>
    public const string Blocked = "BLOCKED";

    /// <summary>FetchBids — a bid fetch is already pending for the pair (job or queued request).</summary>
    public const string Busy = "BUSY";

    /// <summary>BookFetched — no bid trip is held for the pair.</summary>
    public const string NoTrip = "NO_TRIP";

    /// <summary>BookFetched/AcceptPlot — the OFP text isn't parseable or AcceptPlot&apos;s plan fields are unusable.</summary>
    public const string BadOfp = "BAD_OFP";

    /// <summary>AcceptPlot — the plan fails validation (route unknown to the toolkit, not legally flightplanned, or is an EET/EOBT time that has passed).</summary>
    public const string Invalid = "INVALID";

    /// <summary>
    /// AcceptPlot — losing the documents-vs-flight race (a bid went
    /// subscription-ours after the dossier and before the file): the brief
    /// leg's airports are gone and nothing replaces them — pick another
    /// (an error detail must carry a value its producing webap emits as a
    /// HEADER today, even where a runtime race rather than a verb-readiness
    /// gate minted it).
    /// </summary>
    public const string NotFound = "NOT_FOUND";

    /// <summary>SignOff — a tablet flight is still in progress.</summary>
    public const string FlightInProgress = "FLIGHT_IN_PROGRESS";

    /// <summary>ResetFlight — the company has no held tablet flight.</summary>
    public const string NoFlight = "NO_FLIGHT";

    /// <summary>ResetFlight — a tablet flight resolved meanwhile.</summary>
    public const string FlightClosed = "FLIGHT_CLOSED";

    /// <summary>ResetFlight — the memo's student id isn't the held flight's.</summary>
    public const string BadFlight = "BAD_FLIGHT";

    /// <summary>DropTrip — no such trip held (or it already left).</summary>
    public const string NotHeld = "NOT_HELD";

    /// <summary>DropTrip — another company's trip is flying.</summary>
    public const string TripInProgress = "TRIP_IN_PROGRESS";

    /// <summary>Admin endpoints reject non-admin sessions.</summary>
    public const string Forbidden = "FORBIDDEN";

    /// <summary>Signing in to admin is refused until two-factor is enabled for the login — a pilot may hold an admin role but admin powers stay off until 2FA.</summary>
    public const string AdminTwoFactor = "ADMIN_TWO_FACTOR";

    /// <summary>The serving code is older than this device's database — sign in on the web and wait for a restart (the tablet keeps its flight and retries).</summary>
    public const string SignInAgain = "SIGN_IN_AGAIN";

    /// <summary>The call's step or state isn't available — re-read the call.</summary>
    public const string NotACall = "NOT_A_CALL";

    /// <summary>Weather can't be reached or parsed right now — the call stands; try again.</summary>
    public const string BadCall = "BAD_CALL";

    /// <summary>The messaging service refused the delivery — the pilot gets a toast and the practical fallback (the countdown keeps running).</summary>
    public const string CallRefused = "CALL_REFUSED";

    /// <summary>Sign-in refused: wrong company code or password, lockout or not (one code deliberately).</summary>
    public const string SignInFailed = "SIGN_IN_FAILED";

    /// <summary>Sign-in refused while locked out (distinct from SIGN_IN_FAILED for a friendlier message).</summary>
    public const string LockedOut = "LOCKED_OUT";

    /// <summary>The login has email confirmation on and hasn't clicked the link yet.</summary>
    public const string NotConfirmed = "NOT_CONFIRMED";

    /// <summary>Two-factor confirmation needed — the pilot retries with a code (TOTP or backup recovery).</summary>
    public const string TwoFactorNeeded = "TWO_FACTOR_NEEDED";

    /// <summary>/auth/login called while Carrier:Web:Enabled is off.</summary>
    public const string WebOff = "WEB_OFF";

    /// <summary>/auth/login called with cookie=true while Carrier:Web:UseCookieAuth is off.</summary>
    public const string NoCookieSignIn = "NO_COOKIE_SIGN_IN";

    /// <summary>Cookie sign-in without the Turnstile token the bar requires.</summary>
    public const string TurnstileNeeded = "TURNSTILE_NEEDED";

    /// <summary>A cookie-carried /ops call while Carrier:Web:WebActions is off.</summary>
    public const string WebActionsOff = "WEB_ACTIONS_OFF";

    /// <summary>A cookie-carried /ops call without the X-Csrf header that the csrf cookie confirms.</summary>
    public const string CsrfFailed = "CSRF_FAILED";
    /// <summary>
    /// The two idempotency-key codes carry no notes of their own. Their values differ only in the
    /// last word, NEEDED against REUSED, so a client must compare the whole string to tell them
    /// apart. No shared prefix groups them with "ACTION_IN_PROGRESS" below, so a client that
    /// handles these and that code alike has to list all three values explicitly.
    /// </summary>
    public const string IdempotencyKeyNeeded = "IDEMPOTENCY_KEY_NEEDED";
    /// <summary>
    /// Follows the same pattern as every value in this set: the field name in upper snake case,
    /// typed out by hand. Nothing here derives a value from its name, so a new code beside this one
    /// needs its own literal, and that literal must differ from every existing one.
    /// </summary>
    public const string IdempotencyKeyReused = "IDEMPOTENCY_KEY_REUSED";

    /// <summary>
    /// A replay of a key whose ORIGINAL call crashed mid-handler or a
    /// concurrent in-flight duplicate — 409, a refusal, not a
    /// reconcile-fold signal: the wire mints "ActionInProgress" on the same
    /// two paths, unifying here under GetAircraftList's precedent.
    /// </summary>
    public const string ActionInProgress = "ACTION_IN_PROGRESS";

    /// <summary>
    /// This account must accept a changed terms version before any other
    /// action is allowed — the web's dialog, the wire's counterpart the UA's
    /// own dialog.
    /// </summary>
    public const string TermsChanged = "TERMS_CHANGED";

    /// <summary>
    /// A presentation package below this wire's MIN_PACKAGE_VERSION floor —
    /// the body carries the MIN_PACKAGE_VERSION numeric (the floor the wire
    /// names; the UA translates it per wire via a numeric-spec pattern) — the
    /// pilot's Windows stockport sweep's typology, escalated from the wire's
    /// standing law to the enforced floor.
    /// </summary>
    public const string ClientTooOld = "CLIENT_TOO_OLD";

    /// <summary>
    /// Data feedback's minimum viable send (consent implies at
    /// least one frame) found no frame in the caller's 24h window —
    /// nothing recorded, 409. The UA hides the feedback card on its own 24h
    /// GetFrames read, so the wire code shows only to other cookie clients
    /// (the UA's FEEDBACK_TOO_LARGE).
    /// </summary>
    public const string SamplesMissing = "SAMPLES_MISSING";

    /// <summary>
    /// A client device's entry criteria isn't met: the body carries the
    /// device's current posture and the criteria it must first meet — the apps
    /// open a takeover screen over it.
    /// </summary>
    public const string DeviceNotAllowed = "DEVICE_NOT_ALLOWED";

    /// <summary>
    /// A link code hasn't been confirmed yet by a full session —
    /// 409: the pilot confirms the code on the web or in the UA, same screen.
    /// </summary>
    public const string LinkPending = "LINK_PENDING";

    /// <summary>
    /// A link code or approval is unknown, the requester refreshed past it (a
    /// new device token), or it's expired — the device holds
    /// no name: start over.
    /// </summary>
    public const string LinkGone = "LINK_GONE";

    /// <summary>Eleven linked devices (configurable cap) — 409, the pilot unlinks one first.</summary>
    public const string TooManyDevices = "TOO_MANY_DEVICES";

    /// <summary>
    /// session.policy has both requirements off (the kill,
    /// wire-side): linking is closed.
    /// </summary>
    public const string DevicesOff = "DEVICES_OFF";

    /// <summary>
    /// CreateFlight, SimHub SimBrief, FlyLiveFlight while Policy.WebFlying is
    /// off (refinery-minted, no wire key): a 409
    /// BY DESIGN, a flag-off deployment your startup and first-flight smokes
    /// must EXPECT — never swallowed as a structural defect.
    /// </summary>
    public const string WebFlyingOff = "WEB_FLYING_OFF";

    /// <summary>
    /// Review slice submit past the kind's cap (per flight for Complaint /
    /// Confirmation, per local day per departure->arrival pair for
    /// SuggestSchedule): 409.
    /// </summary>
    public const string TooMany = "TOO_MANY";
}
