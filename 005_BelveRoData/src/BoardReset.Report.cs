/*
 * Builds the text report for a board reset, for both an applied reset and a dry run, from rows of
 * retired and posted jobs. Describe writes a headline. It then counts the jobs by kind, by
 * ClassGroup bucket and by region size. A dry run has no posted rows, so it estimates the fill
 * from the board's regions and market options instead.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;

namespace BelveRo.Data;

/// <summary>
/// Empties the charter board: retire its outstanding jobs, then fill each
/// region toward a chosen share of the usual target. The dry run retires
/// nothing and posts nothing, only reports.
/// </summary>
public sealed class BoardReset
{
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly CharterBoardService _board;
    private readonly OldJobsClearance _clearance;
    private readonly TimeProvider _time;
    private readonly ILogger<BoardReset> _log;
    private readonly MarketEventLog? _marketEvents;
    public const string ConfirmWord = "RESET";
    private readonly GameLock _game;

    /// <param name="game">
    /// Optional. When none is supplied, the reset takes a lock of its own.
    /// </param>
    public BoardReset(IDbContextFactory<SaveDbContext> saveFactory, CharterBoardService board, OldJobsClearance clearance,
        TimeProvider time, ILogger<BoardReset> logger, GameLock? game = null, MarketEventLog? marketEvents = null)
    {
        _saveFactory = saveFactory;
        _board = board;
        _clearance = clearance;
        _time = time;
        _log = logger;
        _marketEvents = marketEvents;
        _game = game ?? new GameLock();
    }

    /// <summary>
    /// Any class not named in the first two arms lands in the last bucket, so a LightJet row counts
    /// under light or midsize jet.
    /// </summary>
    public static string ClassGroup(AircraftClass c) => c switch
    {
        AircraftClass.PistonSingle or AircraftClass.PistonTwin or AircraftClass.Turboprop => "piston or turboprop",
        AircraftClass.VeryLightJet or AircraftClass.LightJet or AircraftClass.MidsizeJet => "light or midsize jet",
        _ => "super-midsize or larger",
    };

    private string Describe(BoardResetScope scope, bool applied,
        IReadOnlyList<BoardResetRow> retired, IReadOnlyList<BoardResetRow> posted, int kept)
    {
        var s = new System.Text.StringBuilder();
        void Group(string title, IEnumerable<IGrouping<string, BoardResetRow>> groups)
        {
            // Puts the largest group first and breaks ties by ordinal key, so the report reads the
            // same on every run. An empty source writes no title at all.
            var ordered = groups.OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToList();
            if (ordered.Count == 0) return;
            s.AppendLine(title);
            foreach (var g in ordered)
                s.AppendLine(string.Create(Inv, $"  {g.Key}: {g.Count():N0}"));
        }

        // Each enabled flag adds a phrase and OfType drops the nulls, so with both flags off the
        // header has no with-clause.
        string taken = string.Join(", ", new[] { scope.Taken ? "NPC bookings not yet left" : null, scope.Events ? "event jobs" : null }.OfType<string>());
        s.AppendLine(string.Create(Inv, $"Board reset, filled to {scope.FillPercent:0.#}% of each region's target{(taken.Length > 0 ? $"; with {taken}" : "")}: ") +
            (applied ? $"{retired.Count:N0} retired, {posted.Count:N0} posted." : $"dry run, nothing changed: {retired.Count:N0} would be retired."));
        Group("Retired, by kind:", retired.GroupBy(r => r.Kind));
        Group("Retired, by class:", retired.GroupBy(r => ClassGroup(r.Class)));
        Group("Retired, by region size:", retired.GroupBy(r => r.Size));
        // Tenders and contracts are always listed as kept. Event jobs are listed only when the
        // scope left them out, and departed NPC bookings only when the scope took bookings.
        if (kept > 0)
            s.AppendLine(string.Create(Inv, $"Kept: {kept:N0} (tenders, contracts") + (scope.Events ? "" : ", event jobs") +
                (scope.Taken ? ", NPC bookings that have left" : "") + ").");
        if (applied)
        {
            Group("Posted, by kind:", posted.GroupBy(r => r.Kind));
            Group("Posted, by class:", posted.GroupBy(r => ClassGroup(r.Class)));
            Group("Posted, by region size:", posted.GroupBy(r => r.Size));
        }
        else
        {
            // The dry run estimates the posted side: each region toward its
            // share of the usual target.
            MarketOptions m = _board.MarketOptions;
            var regions = _board.Regions();
            s.AppendLine("The fill would post about (each region to its share of the usual target, the jobs kept counting; the rhythm moves the day's target by its hour and weekday):");
            foreach (var size in regions.GroupBy(r => r.Size).OrderBy(g => g.Key))
            {
                // Multiplies the region count by the rounded share of one region's target. With a
                // target of 40 and FillPercent 50, three regions give 3 × 20 = 60. Math.Round
                // rounds halves to even, so a share of 12.5 becomes 12.
                int estimate = (int)size.Count() * (int)Math.Round(WorldMarket.Target(size.Key, m) * scope.FillPercent / 100.0);
                s.AppendLine(string.Create(Inv, $"  {size.Key} ({size.Count():N0} regions): about {estimate:N0} market jobs, with the gigs' usual number; at least {string.Join(", ", m.ClassFloorPercent.Where(kv => kv.Value > 0).Select(kv => string.Create(Inv, $"{kv.Value:0.#}% {kv.Key}")))} (the floor), the rest as the clients ask."));
            }
        }
        // Drops the newline left by the last AppendLine.
        return s.ToString().TrimEnd();
    }

    /// <summary>
    /// Keeps N0 and 0.# output culture-independent, so 1234 always prints as 1,234.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
