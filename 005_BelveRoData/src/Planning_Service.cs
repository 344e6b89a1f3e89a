/*
 * Describes a planning chart as lanes, each a named row holding its own time blocks. A PlanBlock
 * carries its UTC span and title, plus optional window, deadline, earliest start, clash flag and
 * text, and links to a trip stop or a logged flight. A PlanLane groups those blocks under a kind,
 * an optional id, two text lines and an optional tone.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Only Kind, the two UTC bounds and Title are required; Stop defaults to 0 and every flag to
/// false. The record itself checks no ordering between FromUtc, ToUtc and the window, due or
/// not-before times.
/// </summary>
public sealed record PlanBlock(string Kind,
                               DateTime FromUtc,
                               DateTime ToUtc,
                               string Title,
                               string Note = "",
                               Guid? TripId = null,
                               int Stop = 0,
                               string? TimeKind = null,
                               // For a meet or meeting, the window it happens in. Left out for a
                               // flight, whose block already is its scheduled time.
                               DateTime? WindowFromUtc = null,
                               DateTime? WindowToUtc = null,
                               // For a meet or a meeting, when it has to be over by.
                               DateTime? DueByUtc = null,
                               DateTime? NotBeforeUtc = null,
                               bool Clash = false,
                               string? ClashText = null,
                               bool JoinsNext = false,
                               bool Agreed = false,
                               // A flight the log has for this block, when there is one, so that a report
                               // about a flight can be reached from the chart as well as from the log's
                               // list -- opening one of these blocks takes you to that flight.
                               Guid? FlightLogId = null);

/// <summary>
/// Id and Tone may be null, and the lane's blocks come as a read-only list.
/// </summary>
public sealed record PlanLane(string Kind, Guid? Id, string Name, string Line1, string Line2, string? Tone, IReadOnlyList<PlanBlock> Blocks);

/// <summary>
/// One aircraft's committed path as the planner chains it: its legs in time order, the
/// positioning hops the chain needs between them, and the conflicts found at legs.
/// </summary>
public sealed record LaneChain(IReadOnlyList<LaneLeg> Legs, IReadOnlyList<LaneHop> Hops, IReadOnlyList<LaneConflict> Conflicts);
