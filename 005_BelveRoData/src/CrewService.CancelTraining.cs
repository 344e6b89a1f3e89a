/*
 * Cancels a scheduled training course and returns user-facing messages, with an empty list meaning
 * success. It loads the course, refuses once it has started, then marks it cancelled, clears the
 * pilot's training date, books a wages entry and saves everything in one call.
 */
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
    public async Task<IReadOnlyList<string>> CancelTrainingAsync(Guid trainingId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);

        await using var db = await _saves.CreateDbContextAsync(ct);
        // Only a Scheduled course matches, so an unknown id and an already cancelled course get
        // the same reply.
        var course = await db.CrewTrainings.SingleOrDefaultAsync(x => x.Id == trainingId && x.Status == CrewTrainingStatus.Booked, ct);
        if (course == null) return ["There's no such course booked."];
        var now = Now;
        // A start time exactly equal to now counts as started.
        if (course.StartsUtc <= now)
            return [string.Create(CultureInfo.InvariantCulture,
                $"{course.PilotName}'s course began {course.StartsUtc:ddd dd MMM HH:mm}Z: it runs to its end.")];

        // (100 − Training:CancelKeepPercent) % of the fee is booked to the ledger.
        var keeps = Math.Round(course.FeeUsd * (decimal)(1 - _crewOptions.Training.CancelKeepPercent / 100d),
            0, MidpointRounding.AwayFromZero);
        course.Status = CrewTrainingStatus.Cancelled;
        course.CompletedUtc = now;
        var pilot = await db.Crew.SingleOrDefaultAsync(x => x.Id == course.CrewMemberId, ct);
        // A missing pilot does not stop the cancellation.
        if (pilot != null) pilot.TrainingUntilUtc = null;
        // With a fee of 1000 and CancelKeepPercent 25, keeps is 750; a zero result books no entry.
        if (keeps > 0)
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = course.CompanyId,
                OccurredUtc = now,
                Category = LedgerCategory.CrewPay,
                Amount = keeps,
                Description = $"Crew training cancelled: {course.PilotName}, {course.Name}" +
                              $" ({100 - _crewOptions.Training.CancelKeepPercent:0}% back)",
            });
        await db.SaveChangesAsync(ct);
        return [];
    }
}
