using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>Subcharter work is now player-to-player (Milestone VII-e): your company sends an aircraft an Operator offered to send on a trip a player of
/// that Operator's holds, and may in turn announce one of its own for a player to fly or send on. Your offered aircraft divert for the work for the
/// window - parked, never retired - and return when it is recalled, completes, or has been away the sim's withdrawal period. Your aircraft away
/// with no pilot stay within the positioning cap, where the sim settles + re-quotes progressively (lesson 0637).
///
/// NOT offered: crewless stock aircraft standing idle. That was the capability-test row the desktop could read standing on the sim's own
/// service bulletin board, which stands idle with nothing in it (audit 0825-b); and the superseded COMPANY-TO-OPERATOR surface is gone for the
/// same reason (0829-a) - it could not be reached with any row to look at and no page of its own to show one. The two are no longer grounds
/// for one narrow list, because this is the player-to-player surface and the board is not what poses its offers. How a sim is ASKED is
/// separate again (VII-f): the host may decide what an Operator says and still speak - the commuter, and a long positioning leg - and then
/// it is the captain who says the words, not the aircraft.
///
/// REST is offline-first: nothing here is decided without the host.</summary>
public interface ISubcharterService
{
    /// <summary>Your company's open subcharter work (Milestone VII-e): each job another captain on this trip made is asked in their own
    /// register (<see cref="SubcharterTerms.HeadInPlay"/>) - hire it, say no, or say "once my Operator knows" and it is settled for you at
    /// next simulation hour by this trip's standing (a captain you say yes to means it - VII-f). Each answer could reach you before it settled
    /// - the one of yours that arrives first has answered for the player, so every row can turn out <c>already answered</c>. Server-only;
    /// ReadOnly. The service name is kept from the superseded Operator-to-Operator work; the thing it speaks of is not.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<SubcharterTerms?> OffersAsync(Guid tripId, CancellationToken ct = default);

    /// <summary>Hire the captain's aircraft for this leg - Milestone VII-e (VII-f work): the host hires it and tells the captain, they fly it,
    /// and the captain's pay is nothing - unless <paramref name="quoted"/> sets one (<see cref="SubcharterTerms.Honoured"/>), which the aircraft
    /// honours or not like any other word, for whatever the aircraft brings (the sim never pays below market - and the quote affects what it
    /// DECIDES, never the tariff). Server-only.</summary>
    [Online(OnlineRun.Server)]
    Task<SubcharterResult> HireAsync(Guid tripId, Guid operatorAircraftId, decimal? quoted = null,
        CancellationToken ct = default);

    /// <summary>Get out of your trip: the FIRST unanswered SETTLED job another captain made (Milestone VII-f - a pending ask is not a job to
    /// undo until someone holds one) is undone on your company's say-so - their captain hears from ourselves, the trip goes back to open
    /// work and the server taps it on its own cadence (same as the exit tile) at the price the owner's tile is sold for. Any other captain's
    /// pending ask now reads <c>already answered</c>: your colleague has settled, so the
    /// job is no longer withdrawable. Realised onto their books with <see cref="SettlementFlow.Undone"/> (lesson 0809; B-23).</summary>
    [Online(OnlineRun.Server)]
    Task<SubcharterResult> RecallAsync(Guid tripId, CancellationToken ct = default);

    /// <summary>Aircraft your company is flying for Operators of other companies - hired on work, or on an owned aircraft's promise (Milestone VII-e);
    /// <c>Announced</c> counts the aircraft out and <c>Exited</c> counts the promise as honoured. The light
    /// away-accounting is read on the host with one SQL pass per company - one observation, stacked everywhere it matters (lessons 0721-4/0722).
    /// Server-only; ReadOnly.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<SubcharterInfo>> ListAsync(CancellationToken ct = default);
}
