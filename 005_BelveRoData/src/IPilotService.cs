using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>The pilot - their rating history, their checkride, their pay window.</summary>
public interface IPilotService
{
    /// <summary>What the pilot's ratings say about one aircraft type, from the desktop's own copy.</summary>
    [Online(OnlineRun.Local)]
    AircraftRatingInfo InfoFor(string typeName);

    /// <summary>The same for every type the host knows, keyed by type name.</summary>
    [Online(OnlineRun.Server, ReadOnly = true, Keep = true)]
    Task<IReadOnlyDictionary<string, AircraftRatingInfo>> InfosAsync(CancellationToken ct = default);

    /// <summary>What booking a type-rating course costs, the minimum passing grade, and how long a grant stands. Server-served too
    /// (/settings/checkrides) for the admin settings page; the desktop keeps its bundled copy, costs being fixed today.</summary>
    [Online(OnlineRun.Local)]
    CheckrideOptions CheckrideOptions { get; }

    /// <summary>The training schools, the courses here, what each costs, and what of it the pilot already paid - their own. The state itself comes
    /// from the server's survey, which already joins startup with books in flight. Not cached: the shown cost is the binding one and money moves.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<SchoolQuote>> SchoolsForAsync(string code, CancellationToken ct = default);

    /// <summary>The training schools you may take this type's course and its flight check with. Live per checkride start, because an FBO's rating lapsed at midnight is what bars
    /// it. Not cached: the start screen reads it at open for the standing it itself shows, and the alternative is a stale church that accepts a booking the host refuses.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<TypeSchools> SchoolsForTypeAsync(string typeName, CancellationToken ct = default);

    /// <summary>Level, XP, the pay window, ratings held, transfer progress, and who is still owed their sim
    /// ride. Stat boxes only if the server has lost its copy; every other tile reads from the server's copy of
    /// the truth (GetPilotShellHandler).</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<PilotState?> StateAsync(CancellationToken ct = default);

    /// <summary>The install's sandbox flag - a host administration fact, so an uninstalled desktop asks (lesson 0808).</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<bool> IsSandboxAsync(CancellationToken ct = default);

    /// <summary>Where the pilot is at - the field a finished flight landed at, or the field the next one departs
    /// from, else the HQ (the truth IDesktopService.Location knew, now only the pilot's savepoint or HQ, lesson 0808).</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<string> LocationAsync(CancellationToken ct = default);

    /// <summary>Start a type-rating course: books a checkride for the pilot's next flight on that type, <paramref name="schoolId"/>'s in the shown fee. Names
    /// anything blocking instead.</summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> BookCheckrideAsync(string code, string schoolId, bool schoolAircraft,
        Guid? aircraftId = null, decimal? expectedFeeUsd = null, CancellationToken ct = default);

    /// <summary>This type's checkride waiting to be flown, if any - what a booking did for the pilot's own flight.</summary>
    [Online(OnlineRun.Server, ReadOnly = true, Device = true)]
    Task<Checkride?> BookedCheckrideAsync(CancellationToken ct = default);

    /// <summary>Why holding this type's checkride right now cannot proceed - an empty list means it may start. An aircraft chosen may be replaced,
    /// so why "no" is asked after the choice rather than before - the airline rule names what actually blocks, not what the last look called wrong.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<string>> CheckrideStartProblemsAsync(CancellationToken ct = default);

    /// <summary>Give back this type's booked checkride (replacing one means giving this back first). Names anything missing instead - the new reason that not
    /// every desktop grant needs the grant fee back.</summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> CancelCheckrideAsync(CancellationToken ct = default);

    /// <summary>Grade the booked checkride on this type from the flight it was flown in (<paramref name="flightLogId"/>, with
    /// <paramref name="samples"/> when given); a failure names what fell short.</summary>
    [Online(OnlineRun.NotOnline, "A checkride is graded by its flight's session on the server.")]
    Task<CheckrideResult> CompleteCheckrideAsync(Guid flightLogId,
        IReadOnlyList<SimSample>? samples = null, CancellationToken ct = default);

    /// <summary>The type name a sim aircraft flies as, from its ATC model and title.</summary>
    [Online(OnlineRun.Server, ReadOnly = true, Device = true)]
    Task<string> ResolveTypeAsync(string atcModel, string title, CancellationToken ct = default);
}
