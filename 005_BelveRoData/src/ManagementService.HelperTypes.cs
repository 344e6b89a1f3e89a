/*
 * Supplies the fixed notice text for ended management agreements, indexes managed aircraft for
 * lookup by client or by firm, and tallies market listing counts per region. ManagedOwners is
 * built once from a list and then queried through For, which tries the client index before the
 * firm index. MarketEventLog.Changes gathers counts in memory during a pass. Add then turns each
 * region's totals into one MarketEvent row, adding it to the context without saving it, so the
 * caller must save.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Management;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>The lines the ownership part of the tick strikes.</summary>
internal static class ManagementLines
{
    public const string Uncovered =
        "The company has no aircraft of its own of this class or larger, so the owner gives notice.";

    public const string Loyalty = "their loyalty fell under the mark.";

    public static string Misses(int count) => $"{count} of their trips were missed.";

    /// <summary>
    /// The Z is literal text after the formatted time, so the value is printed as given, with no
    /// conversion.
    /// </summary>
    public static string Sells(DateTime refusalUntilUtc) =>
        $"they're selling it, and it's yours to buy first at its value until " +
        $"{refusalUntilUtc:ddd dd MMM HH:mm}Z (Fleet).";

    /// <summary>
    /// Any value not listed falls to the discard arm and reads "ended".
    /// </summary>
    public static string Words(ManagementEnd why) => why switch
    {
        ManagementEnd.OwnerMisses => "trips missed",
        ManagementEnd.OwnerLoyalty => "the owner left",
        ManagementEnd.OwnerSells => "sold",
        ManagementEnd.ByCompany => "your notice",
        ManagementEnd.Crash => "it's gone from the fleet",
        ManagementEnd.Closed => "the company closed",
        ManagementEnd.Fold => "the firm folded",
        ManagementEnd.PreferredLost => "the firm moved on",
        ManagementEnd.Uncovered => "no aircraft of yours covered it",
        _ => "ended",
    };
}

/// <summary>One party's aircraft under management, held with the agreement that covers it.</summary>
internal sealed record ManagedOwner(ManagementAgreement Agreement, Aircraft Aircraft);

/// <summary>
/// The owners under management, found again. Two directions: by the client, and by the firm
/// behind a business.
///
/// A client holds at most one agreement over one aircraft, and an aircraft one at a time, so a
/// dictionary each way loses nothing.
/// </summary>
internal sealed class ManagedOwners
{
    /// <summary>
    /// Shared empty instance: Any is false and For always returns null.
    /// </summary>
    public static readonly ManagedOwners None = new([]);

    private readonly Dictionary<Guid, ManagedOwner> _byClient;
    private readonly Dictionary<Guid, ManagedOwner> _byFirm;

    /// <summary>
    /// An agreement with a FirmId goes only into the firm index, so For reaches it only through
    /// that route, never by its ClientId.
    /// </summary>
    public ManagedOwners(IReadOnlyList<ManagedOwner> owners)
    {
        // A client holds one agreement at a time, and an aircraft one at a time, so these lose
        // nothing. Oldest first makes a clash keep the earlier one rather than overwrite it.
        _byClient = owners
            .Where(o => o.Agreement.FirmId is null)
            .OrderBy(o => o.Agreement.StartedUtc).ThenBy(o => o.Agreement.Id)
            .GroupBy(o => o.Agreement.ClientId.GetValueOrDefault()).ToDictionary(g => g.Key, g => g.First());

        // The Where above ensures FirmId has a value before it is unwrapped; an earlier StartedUtc
        // wins, and the smaller Id breaks a tie.
        _byFirm = owners
            .Where(o => o.Agreement.FirmId is not null)
            .OrderBy(o => o.Agreement.StartedUtc).ThenBy(o => o.Agreement.Id)
            .GroupBy(o => o.Agreement.FirmId!.Value).ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>The aircraft under management covering this client, or <c>null</c>.</summary>
    /// <remarks>
    /// The company is found by either route: <paramref name="clientId"/> is whoever moved the
    /// cargo, and for a business delivered to one of the firm's own offices that is the employee,
    /// not the firm — so the firm has to be asked too.
    /// </remarks>
    public ManagedOwner? For(Guid clientId, Guid? firmId = null, bool business = false)
    {
        // A client match wins even when business is true and the firm also has an agreement.
        var owner = _byClient.GetValueOrDefault(clientId);
        if (owner is not null)
            return owner;

        // For example, For(employee, firm, business: false) returns null even if the firm has an
        // aircraft under management.
        return business && firmId is { } firm ? _byFirm.GetValueOrDefault(firm) : null;
    }

    public bool Any => _byClient.Count > 0 || _byFirm.Count > 0;
}

/// <summary>
/// Writes the market's changes, one line per region: how many listings were posted, taken and
/// removed.
/// </summary>
public sealed class MarketEventLog
{
    /// <summary>What one pass did, region by region.</summary>
    public sealed class Changes
    {
        /// <summary>
        /// Ordinal keys: region ids differing only in case are counted separately.
        /// </summary>
        private readonly Dictionary<string, (int Posted, int Taken, int Removed)> _byRegion =
            new(StringComparer.Ordinal);

        public IReadOnlyDictionary<string, (int Posted, int Taken, int Removed)> ByRegion => _byRegion;

        public void Posted(string regionId, int count = 1) => Bump(regionId, count, 0, 0);
        public void Taken(string regionId) => Bump(regionId, 0, 1, 0);
        public void Removed(string regionId) => Bump(regionId, 0, 0, 1);

        private void Bump(string regionId, int posted, int taken, int removed)
        {
            // A null region or an all-zero change is dropped, so Posted(region, 0) creates no
            // entry and that region gets no row.
            if (regionId is null || posted + taken + removed == 0)
                return;

            // A new region starts from (0, 0, 0); Posted("A", 3) then Taken("A") gives (3, 1, 0).
            var (p, t, r) = _byRegion.GetValueOrDefault(regionId);
            _byRegion[regionId] = (p + posted, t + taken, r + removed);
        }
    }

    /// <summary>
    /// All-zero totals add nothing; the row only joins the context, and regionId is not checked
    /// here.
    /// </summary>
    public void Add(SaveDbContext save, string regionId, int posted, int taken, int removed, DateTime nowUtc)
    {
        if (posted == 0 && taken == 0 && removed == 0)
            return;

        save.MarketEvents.Add(new MarketEvent
        {
            RegionId = regionId,
            Posted = posted,
            Taken = taken,
            Removed = removed,
            CreatedUtc = nowUtc,
        });
    }

    /// <summary>One line per changed region.</summary>
    public void Add(SaveDbContext save, Changes changes, DateTime nowUtc)
    {
        // Every row from one pass carries the same nowUtc.
        foreach (var (regionId, (posted, taken, removed)) in changes.ByRegion)
            Add(save, regionId, posted, taken, removed, nowUtc);
    }
}
