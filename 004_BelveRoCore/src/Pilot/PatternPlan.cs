/*
 * Value records for pattern planning and display: PatternSize carries the scaled leg lengths and
 * turn radius that Size computes, PatternGoal one goal's state, and PatternView what a stage
 * shows.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Pilot;

/// <summary>The leg lengths of a pattern for one speed class, in NM, and the turn radius they were scaled by.</summary>
public sealed record PatternSize(double Scale, double TurnRadiusNm, double DownwindMinNm, double DownwindMaxNm,
    double BaseLatestNm, double InterceptAtNm, double FinalWithinNm, double FinalFromNm, double FinalNm);

/// <summary>One goal of a pattern stage and its state.</summary>
public sealed record PatternGoal(string Name, PatternGoalState State, string Note = "", string Checks = "");

/// <summary>What a pattern stage shows: the plan, the current instruction, its goals and whether it is done.</summary>
public sealed record PatternView(PatternPlan Plan, string Instruction, IReadOnlyList<PatternGoal> Goals, bool Done)
{
    /// <summary>
    /// Counts only goals in the Met state; Done is set separately and is not derived from this
    /// count.
    /// </summary>
    public int MetCount => Goals.Count(g => g.State == PatternGoalState.Met);
}
