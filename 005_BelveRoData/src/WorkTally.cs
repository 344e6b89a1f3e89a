/*
 * Counts, per open scope, the tracked entries about to be saved that carry real change, skipping
 * properties that only move bookkeeping clocks. Begin pushes a Scope onto an AsyncLocal slot and
 * Quiet clears the slot, and each returns a disposable that restores the prior value, so scopes
 * and pauses nest. The Counter interceptor calls Count on every save, sync or async. Count walks
 * the change tracker and adds to the current scope's Work.
 */
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Counts the saves that land real work while a scope is open. A save counts only when it
/// lands a property that is not a checkpoint (a bookkeeping clock or tally that moves on
/// every pass). An open scope whose count stays zero saw no real change.
///
/// ASYNC-SAFE: the scope rides an `AsyncLocal`, so the *Async path sees it too — a `Task`
/// continuation runs on the same logical context that `Begin()` was called in, so opening
/// the scope and then awaiting inside it is enough.
/// </summary>
public static class WorkTally
{
    /// <summary>The scope currently open on this logical call context, if any.</summary>
    private static readonly AsyncLocal<Scope?> Current = new();

    /// <summary>
    /// Installed per options, not per type. It counts only while a scope is open.
    /// </summary>
    internal static IInterceptor Interceptor { get; } = new Counter();

    /// <summary>
    /// Per entity type, the properties whose change alone is bookkeeping rather than news.
    /// </summary>
    private static readonly IReadOnlyDictionary<Type, HashSet<string>> Checkpoints =
        new Dictionary<Type, HashSet<string>>
        {
            [typeof(Company)] = ["FinanceCheckedUtc", "OverdraftInterestAccrued"],
            [typeof(Aircraft)] = ["WearCheckedUtc"],
            [typeof(OwnedFbo)] = ["SettledThroughUtc"],
            [typeof(HangarRental)] = ["NightsBilledThroughUtc"],
            [typeof(EmptyLegOffer)] = ["CheckedUtc"]
        };

    /// <summary>
    /// UpdatedUtc is a checkpoint on every type, so it is carved out once rather than named
    /// per type.
    /// </summary>
    private const string UpdatedUtc = "UpdatedUtc";

    /// <summary>
    /// Opens a scope on top of whatever scope is already open; disposing it restores that one.
    /// </summary>
    public static Scope Begin()
    {
        // The new scope keeps the previous one so that disposing it pops back. As with any
        // AsyncLocal, the value flows into awaited calls, but a scope opened inside an awaited
        // async method is not seen by its caller after that method returns.
        var scope = new Scope(Current.Value);
        Current.Value = scope;
        return scope;
    }

    /// <summary>
    /// Suspends counting until disposed. NESTED-SAFE, like `Begin` — the restore puts back
    /// whatever scope was running.
    /// </summary>
    public static IDisposable Quiet()
    {
        var before = Current.Value;
        // Clearing the slot, rather than swapping in a throwaway scope, makes Count return at its
        // first check.
        Current.Value = null;
        return new Restore(before);
    }

    /// <summary>
    /// A property is a checkpoint when it is UpdatedUtc or listed for its type above.
    /// </summary>
    private static bool IsCheckpoint(Type type, string property) =>
        property == UpdatedUtc ||
        (Checkpoints.TryGetValue(type, out var clocks) && clocks.Contains(property));

    /// <summary>
    /// Every tracked entry that is Added or Deleted counts as work, and so does a Modified one
    /// with at least one modified property that is not a checkpoint. Nothing is counted when
    /// no scope is open.
    /// </summary>
    private static void Count(DbContext? context)
    {
        // Returns without touching the tracker when counting is suspended or no scope is open; the
        // event data's context is nullable and is skipped too.
        if (Current.Value is not { } scope || context is null)
        {
            return;
        }

        // Work grows by entry, not by save: one save with two Added rows and one Modified row
        // whose only change is UpdatedUtc adds 2.
        foreach (var entry in context.ChangeTracker.Entries())
        {
            var state = entry.State;
            // Checkpoint lookup uses the entry's exact CLR type, so a type not listed in
            // Checkpoints has only UpdatedUtc carved out. An Aircraft whose only modified
            // properties are WearCheckedUtc and UpdatedUtc does not count.
            if (state is EntityState.Added or EntityState.Deleted || state == EntityState.Modified &&
                entry.Properties.Any(p => p.IsModified &&
                                          !IsCheckpoint(entry.Metadata.ClrType, p.Metadata.Name)))
            {
                scope.Work++;
            }
        }
    }

    /// <summary>
    /// NESTED-SAFE: each scope carries its outer one and puts it back onto `Current.Value`
    /// on dispose.
    /// </summary>
    public sealed class Scope : IDisposable
    {
        /// <summary>
        /// The scope that was current when this one opened, or null at the outermost level.
        /// </summary>
        private readonly Scope? _outer;

        internal Scope(Scope? outer) => _outer = outer;

        public int Work { get; internal set; }

        /// <summary>
        /// Puts the outer scope back, so scopes must be disposed in reverse order of opening to
        /// keep Current matching the nesting.
        /// </summary>
        public void Dispose() => Current.Value = _outer;
    }

    private sealed class Restore : IDisposable
    {
        /// <summary>
        /// The value Quiet found, possibly null, which is put back on dispose.
        /// </summary>
        private readonly Scope? was;

        public Restore(Scope? outer) => was = outer;

        public void Dispose() => Current.Value = was;
    }

    /// <summary>Counts on both the synchronous and the asynchronous save path.</summary>
    private sealed class Counter : SaveChangesInterceptor
    {
        /// <summary>
        /// Runs before EF sends the changes, so a save that then fails has already been counted.
        /// The result is passed on unchanged, so the save itself is never altered.
        /// </summary>
        public override InterceptionResult<int> SavingChanges(
            DbContextEventData eventData, InterceptionResult<int> result)
        {
            Count(eventData.Context);
            return result;
        }

        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
            DbContextEventData eventData,
            InterceptionResult<int> result,
            CancellationToken cancellationToken = default)
        {
            // Count is synchronous, so the async path completes at once with the same result.
            Count(eventData.Context);
            return ValueTask.FromResult(result);
        }
    }
}
