/*
 * The board's small shared pieces its halves read under one name: the special board views and the
 * caps of a place search, how long the live-flights answer is kept, the world a client's agenda
 * is drawn from, a travel agreement's first call on a job, and the join of a shared firm date.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>Starts a place search's view id (FindView, ParseFind).</summary>
    public const string FindPrefix = "@find:";

    /// <summary>The board view of past clients' trips anywhere.</summary>
    public const string PastClientsAnywhereView = "@past-anywhere";

    /// <summary>The board view from the trip in progress's destination.</summary>
    public const string NextStopView = "@next";

    /// <summary>The longest place token a search reads.</summary>
    private const int MostTokenChars = 120;

    /// <summary>The most trips a place search returns.</summary>
    private const int MostFound = 500;

    /// <summary>How long the live flights answer is kept before it is read again.</summary>
    private static readonly TimeSpan LiveKeep = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The events of the agenda's horizon, the school breaks by upper-cased country, each airport's
    /// region and the institutions' index.
    /// </summary>
    private async Task<AgendaWorld> AgendaWorldAsync(IReadOnlyList<Region> regions, IReadOnlyList<Institution> institutions,
        DateTime now, CancellationToken ct)
    {
        var from = DateOnly.FromDateTime(now);
        var to = from.AddDays((int)Math.Ceiling(_clientLives?.Agenda.HorizonDays ?? 30) + 1);
        IReadOnlyList<RealEvent> events = _events is null ? [] : await _events.ListAsync(from, to, ct);
        await using var world = await _worldFactory.CreateDbContextAsync(ct);
        var breaks = (await world.SchoolBreaks.AsNoTracking().Where(b => b.End >= from && b.Start <= to).ToListAsync(ct))
            .GroupBy(b => b.CountryCode.ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        return new AgendaWorld(events, breaks, ClientWorld.CitiesOf(regions), InstitutionIndex.Of(institutions));
    }

    /// <summary>
    /// Gives a firm's job to the company holding its travel agreement first, for FirstCallHours.
    /// An agreement an operator holds only marks the job as the agreement's.
    /// </summary>
    private static void FirstCall(Trip job, TravelAgreement agreement, DateTime now, AgreementOptions options)
    {
        job.AgreementId = agreement.Id;
        if (agreement.CompanyId is not { } holder)
            return;
        job.DirectToPlayer = true;
        job.OfferedToCompanyId = holder;
        job.FirstCallReason = $"Your travel agreement with {agreement.FirmName}";
        var until = now.AddHours(options.FirstCallHours);
        job.FirstCallUntilUtc = job.ExpiresUtc is { } cap && until < cap ? until : job.ExpiresUtc;
    }

    /// <summary>The firm's running agreement held by a company, the latest started; null when none.</summary>
    private static Task<TravelAgreement?> HeldAgreementAsync(SaveDbContext save, Guid firmId, DateTime now, CancellationToken ct)
        => save.TravelAgreements.IgnoreQueryFilters(["Company"])
            .Where(a => a.FirmId == firmId && a.Status == AgreementStatus.Active && a.CompanyId != null && a.StartsUtc <= now)
            .OrderByDescending(a => a.StartsUtc)
            .FirstOrDefaultAsync(ct);

    /// <summary>True when both airports are known and lie within <paramref name="maxNm"/> of each other.</summary>
    private static bool WithinReach(WorldGeo geo, string from, string to, double maxNm)
        => geo.Airports.TryGetValue(from, out var a) && geo.Airports.TryGetValue(to, out var b)
            && GeoMath.DistanceNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude) <= maxNm;

    /// <summary>
    /// The other rows of a shared firm date fly on the job this row posts: they are posted with it,
    /// and their clients are named aboard. Returns the date's title with who comes along.
    /// </summary>
    private async Task<string?> JoinSharedDateAsync(SaveDbContext save, Trip job, ClientAgendaEntry entry,
        IReadOnlyList<ClientAgendaEntry> shared, DateTime now, CancellationToken ct)
    {
        foreach (var other in shared)
        {
            other.Status = AgendaStatus.Posted;
            other.TripId = job.Id;
            other.UpdatedUtc = now;
        }
        var ids = shared.Select(e => e.ClientId).ToList();
        var names = await save.Clients.AsNoTracking().Where(c => ids.Contains(c.Id)).OrderBy(c => c.Id)
            .Select(c => c.Name).ToListAsync(ct);
        if (names.Count == 0)
            return null;
        job.AboardNames = string.Join(", ", names);
        return $"{entry.Title}, with {job.AboardNames}";
    }
}
