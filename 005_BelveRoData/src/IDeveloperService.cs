/*
 * Declares the admin tools the developer screens call: a figure overview, cash, moving aircraft
 * and the player's pilot, condition, ratings, tuning overrides, a world turn and a world reset.
 * Every member carries OnlineRun.Server with Admin set, and only OverviewAsync and TuningAsync are
 * marked ReadOnly. The actions each answer with one string for the screen.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Developer mode — admin-only cheats and content editors for testing.
/// </summary>
/// <summary>Cheats for testing the game: setting cash, an aircraft's place or condition or the
/// pilot's; adding a rating; turning tuning knobs on this save alone; running the world by
/// hand; kept off the player-facing interfaces.</summary>
public interface IDeveloperService
{
    /// <summary>
    /// An overview of the figures the developer tools work with.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true, ReadOnly = true)]
    Task<IReadOnlyList<DeveloperFigure>> OverviewAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes the amount as a decimal, so cents are carried exactly, and answers with one message
    /// string.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<string> AddCashAsync(decimal amountUsd, CancellationToken ct = default);
    /// <summary>
    /// Names the tail by its registration string rather than an aircraft id, and the place by ICAO.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<string> SetAircraftAtAsync(string registration, string icao, CancellationToken ct = default);
    /// <summary>
    /// Condition is a double percentage, and this contract sets no range on it.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<string> SetConditionAsync(string registration, double percent, CancellationToken ct = default);
    /// <summary>
    /// Move the requesting player's pilot, for testing a charter or repositioning.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<string> SetPilotAtAsync(string icao, CancellationToken ct = default);

    /// <summary>
    /// Grant a rating.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<string> AddRatingAsync(string rating, CancellationToken ct = default);

    /// <summary>
    /// Every tunable value as it lives right now, so the grid shows what the server would use rather
    /// than what a screen remembers.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true, ReadOnly = true)]
    Task<IReadOnlyList<TuningValue>> TuningAsync(CancellationToken ct = default);

    /// <summary>
    /// Set a tuning value's override, or clear it when <paramref name="value"/> is null.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<string> SetTuningAsync(string key, decimal? value, CancellationToken ct = default);

    /// <summary>
    /// Run a <em>world</em> turn rather than a personal one.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<string> RunWorldAsync(CancellationToken ct = default);

    /// <summary>
    /// Reset the world. <paramref name="confirmation"/> carries the confirmation text the caller typed.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<string> ResetWorldAsync(string confirmation, CancellationToken ct = default);
}
