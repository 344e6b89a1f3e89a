using BelveRo.Core.Dispatch;

namespace BelveRo.Data;

/// <summary>Time talks and Rebook - the destinations' day reaching the dispatcher (Milestone I:G/H). REST is offline-first: nothing here is
/// decided without the host.</summary>
public interface ITimeTalksService
{
    /// <summary>The timetable planner's six-row table for a booked trip: its Reveal's cost battery, the job row worked here - the crew at the reach a LIMIT is risk
    /// (0801) at <paramref name="aircraftId"/>'s rating, every row at a ratingless pilot's transfer percent - and **Agree time** next to it, which
    /// books nothing, or the reason it will not.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<JobPlan?> PlanAsync(Guid tripId, Guid? aircraftId = null, CancellationToken ct = default);

    /// <summary>The airlines' offer for a proposed timetable - the client offering to move, another leg pulled to close a gap - or why it cannot be worked; the desktop's own legs never change until one is agreed.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<TimeQuote> QuoteAsync(Guid tripId, TimeProposal proposal, CancellationToken ct = default);

    /// <summary>Agree a quote's proposal (Milestone VII-c-3b: to rewrite another Operator's trip is proposal-bound - the table agrees only what the host scheduled from the
    /// SAME proposal, <paramref name="proposal"/> round-tripped; a cargo table asks the cargo question). Also the desktop's answer to the moves an airline asks its clients (<see cref="ClientMovesAsync"/>). With
    /// <paramref name="book"/> the agreed trip goes on the airline's timetable as a with-notice charter at once (Milestone IX-f: v7.1); without it the agreement is the pilot's
    /// alone and the saved Rebook is the airline's part. Nothing changes until one of the answers.</summary>
    [Online(OnlineRun.Server)]
    Task<TimeAgreed> AgreeAsync(Guid jobId, TimeProposal proposal, bool book, CancellationToken ct = default);

    /// <summary>book the agreed trip (<see cref="QuoteAsync"/>'s proposal rebased) on the timetable as a with-notice charter (the same placement path as the queue) - the
    /// desktop's Rebook button, VII-f's link into its dispatcher (<c>REBOOK_TABLE</c>): a saved Rebook is agreed but filed nothing, and the trip waits where it was - so
    /// the link's own hostage situation (book a charter and the plan switches to the local clock) resolves here, where the agree answer and the briefing name it. Agreed then
    /// filed; no board, no keep of the price.</summary>
    [Online(OnlineRun.Server)]
    Task<TimeAgreed> RebookAsync(Guid tripId, TimeProposal proposal, CancellationToken ct = default);

    /// <summary>Requests from the airlines for a job's times that would cost the client their own advertised hours (Milestone VII-c-3b): planned at the headline speed,
    /// a move somewhere the airline's sim could not reach inside the headroom cap (lesson 0817) is asked for rather than quoted or filed. The desktop answers from
    /// its Dispatch tables' approve column; nothing happens until agreed.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<ClientMoveView>> ClientMovesAsync(CancellationToken ct = default);

    /// <summary>Answer one: <c>approve</c> moves the job's times and rebooks the agreed route; <c>refuse</c> - or going home without deciding - asks the client to
    /// hold them and files the trip as asked.</summary>
    [Online(OnlineRun.Server)]
    Task<ClientMoveAnswer> DecideClientMoveAsync(Guid askId, string answer,
        CancellationToken ct = default);
}
