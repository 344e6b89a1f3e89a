/*
 * Turns a flight log's cabin-service fields into immutable facts, decides whether a leg had any
 * service to measure, and holds the resulting score. Of copies the log into InflightFacts.
 * Untouched is true only when sign-off seconds are zero or less, both sign-off flags are false and
 * all three minute values are null, so spill flags alone never make a leg count as touched.
 * InflightScore.None carries zero credit and zero penalty, no words and an empty checklist.
 */
using System;
using System.Collections.Generic;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Inflight;

/// <summary>
/// One signed leg’s cabin service, in seconds, minutes and service terms.
/// </summary>
public sealed record InflightFacts(
    double SignOffRoughSeconds,
    bool SignOffAtTakeoff,
    bool SignOffAtLanding,
    double? DrinksServedMinutes,
    bool DrinksSpilled,
    double? MealServedMinutes,
    bool MealSpilled,
    double? DescentCallMinutes)
{
    /// <summary>
    /// Copies the log into the record by position, not by name. Several neighbouring parameters
    /// share a type, such as the two sign-off flags or the nullable minute values, so swapped
    /// arguments would still compile; the argument order must match the record's declaration.
    /// </summary>
    public static InflightFacts Of(FlightLog log)
        => new(
            log.CabinSignOffRoughSeconds,
            log.CabinSignOffAtTakeoff,
            log.CabinSignOffAtLanding,
            log.DrinksServedMinutes,
            log.DrinksSpilled,
            log.MealServedMinutes,
            log.MealSpilled,
            log.DescentCallMinutes);

    /// <summary>
    /// A leg the crew never charted cabin service for. In-flight service quality
    /// is a measurement of a service that happened; a leg where nothing happened is not a
    /// measurement at all, and must not be recorded as one worth zero.
    /// </summary>
    public bool Untouched => SignOffRoughSeconds <= 0
        && !SignOffAtTakeoff && !SignOffAtLanding
        && DrinksServedMinutes is null && MealServedMinutes is null && DescentCallMinutes is null;
}

/// <summary>One item on the cabin checklist, as it played out.</summary>
public sealed record InflightItem(string Name, string Result, double Effect);

/// <summary>
/// Cabin-service quality for one signed leg, as portable facts: a credit and its words,
/// the pay penalty and its words, and the checklist lines behind the score.
/// </summary>
public sealed record InflightScore(
    double Credit,
    string? CreditWords,
    double Penalty,
    string? PenaltyWords,
    IReadOnlyList<InflightItem> Items)
{
    /// <summary>The leg the checklist never ran for. It takes no line and no credit.</summary>
    public static readonly InflightScore None = new(0, null, 0, null, Array.Empty<InflightItem>());
}
