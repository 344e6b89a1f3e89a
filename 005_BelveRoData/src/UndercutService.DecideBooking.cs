/*
 * Settles a pending undercut play. It reloads the play, ends it as failed when the trip is gone or
 * has departed, and rolls the play's odds. On a first-round win, the operator may get a window to
 * match before the win is applied. Every ending posts a company news line and queues a toast in
 * the shared _toasts list; toasts are shown only after SaveChangesAsync succeeds and are discarded
 * if it throws. The public airport line is capped per day by counting both stored items and items
 * added but not yet saved.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;
using System.Globalization;

namespace BelveRo.Data;

/// <summary>
/// A competitor's cheaper offer on a booked trip. The decision is rolled against the play's odds;
/// every outcome is told in the company's news.
/// </summary>
public sealed partial class UndercutService : IUndercutService
{
    /// <summary>
    /// Returns 0 when the play is missing or no longer Open; each other path returns 1,
    /// or ResolveAsync's result, and the context is disposed in the finally block.
    /// </summary>
    async Task<int> DecideBookingAsync(Guid playId, DateTime now, CancellationToken ct)
    {
        var company = await _saves.CreateDbContextAsync(ct);
        try
        {
            var play = await company.UndercutPlays.FirstOrDefaultAsync(p => p.Id == playId, ct);
            if (play is null || play.Status != UndercutStatus.Open) return 0;
            var sim = await company.Companies.SingleAsync(ct);
            var trip = await company.Trips.Include(t => t.Client).FirstOrDefaultAsync(t => t.Id == play.TripId, ct);
            // When the trip cannot be loaded, the stored summary stands in for the route text in
            // the failure line.
            var route = trip is null ? play.Summary : Itinerary.Route(trip, " to ");
            if (trip is null || trip.Status != TripStatus.Taken || Undercut.HoursOut(trip, now) <= 0)
                return await EndAsync(company, sim, play, UndercutStatus.Failed,
                    Undercut.FailedLine(route, "the booking has gone, or the operator's flight has left."), now, ct);
            // Did the competitor land the booking?
            if (_rolls.Percent() >= play.OddsPercent)
                return await EndAsync(company, sim, play,
                    play.Round == 1 ? UndercutStatus.Declined : UndercutStatus.Lost,
                    play.Round == 1 ? Undercut.DeclinedLine(play.OperatorName, route)
                                    : Undercut.LostLine(play.OperatorName, route), now, ct);
            // It won — but on the first round the offer may still be matched.
            if (play.Round == 1 && await OperatorMatchesAsync(company, play, ct))
            {
                // The second HoursOut call reads the trip after the earlier guard, so it is known
                // to be positive here.
                var hoursOut = Undercut.HoursOut(trip, now);
                play.Status = UndercutStatus.Matched;
                // For example, with SweetenHours 12, SweetenLeadHours 4 and 10 hours to departure,
                // the window is Min(12, 6) = 6 hours; with 3 hours left, Max clamps it to 0 and
                // the window ends at now.
                play.SweetenUntilUtc = now.AddHours(Math.Max(0,
                    Math.Min(_options.SweetenHours, hoursOut - _options.SweetenLeadHours)));
                await Tell(company, sim, "matched", play, Undercut.MatchedLine(play.OperatorName, route, _options.SweetenHours), "Warn");
                await SaveAndToastAsync(company, ct);
                return 1;
            }
            return await ResolveAsync(company, play, sim, trip, route, now, ct);
        }
        finally { await company.DisposeAsync(); }
    }

    /// <summary>
    /// Returns false without rolling when _operatorBooks is null, the operator is not found or CanMatch
    /// rejects the price; otherwise it spends a second roll against the style- and health-based
    /// chance.
    /// </summary>
    async Task<bool> OperatorMatchesAsync(SaveDbContext company, UndercutPlay play, CancellationToken ct)
    {
        var books = _operatorBooks;
        if (books is null) return false;
        var op = await company.Operators.AsNoTracking().FirstOrDefaultAsync(o => o.Id == play.OperatorId, ct);
        if (op is null) return false;
        var style = Rivals.StyleOf(op.Id, books.Rivals);
        if (!Undercut.CanMatch(play.OfferedPrice, play.MarketPrice, style, books.Rivals)) return false;
        return _rolls.Percent() < Undercut.MatchChance(style, op.Health, _options);
    }

    /// <summary>
    /// The public line at an airport, capped per day across what is stored and what is about to be.
    /// </summary>
    async Task PublicAsync(SaveDbContext company, UndercutPlay play, Company sim, string icao, DateTime now,
        CancellationToken ct)
    {
        var day = now.Date;
        // The named "Company" filter is ignored, so the count covers airport lines from every
        // company since midnight of now's date.
        var posted = await company.NewsItems.IgnoreQueryFilters(["Company"])
                .CountAsync(n => n.Kind == PublicKind && n.AtUtc >= day, ct)
            + company.ChangeTracker.Entries<NewsItem>()
                .Count(e => e.State == EntityState.Added && e.Entity.Kind == PublicKind);
        if (posted >= _options.PublicLine.MaxPerDay) return;
        var name = sim.RankingsHidden ? "a private charter operator" : sim.Name;
        await _newswire.PostAsync(company,
            NewsPost.Airport(icao, null, PublicKind, Undercut.PublicLine(play.OperatorName, name, icao),
                $"{Prefix}public:{play.Id:N}") with { Weight = _options.PublicLine.Weight, OperatorId = play.OperatorId }, ct);
    }

    async Task<int> EndAsync(SaveDbContext company, Company sim, UndercutPlay play, UndercutStatus status,
        string line, DateTime now, CancellationToken ct)
    {
        play.Status = status;
        play.ResolvedUtc = now;
        // Only Declined and Lost record a standing entry; Failed ends the play without one.
        if (status is UndercutStatus.Declined or UndercutStatus.Lost)
            await StandingAsync(company, sim.Id, play, "undercut.tried", now, ct);
        await Tell(company, sim, status.ToString().ToLowerInvariant(), play, line,
            status == UndercutStatus.Failed ? "Warn" : "Info");
        await SaveAndToastAsync(company, ct);
        return 1;
    }

    async Task Tell(SaveDbContext company, Company sim, string what, UndercutPlay play, string line, string tone)
    {
        await _newswire.PostAsync(company,
            NewsPost.Company(sim.Id, Prefix + what, line, $"{Prefix}{what}:{play.Id:N}:{play.Round}")
                with { Tone = tone, Weight = 60 }, default);
        _toasts.Add((sim.Id, line));
    }

    async Task SaveAndToastAsync(SaveDbContext company, CancellationToken ct)
    {
        try
        {
            await company.SaveChangesAsync(ct);
        }
        catch
        {
            // Clearing before rethrowing keeps notifications for unsaved outcomes from appearing
            // on a later save.
            _toasts.Clear();
            throw;
        }
        foreach (var (companyId, line) in _toasts)
            _companyNews?.Add(companyId, line, Now);
        _toasts.Clear();
    }

    /// <summary>
    /// Formats whole dollars in en-US currency, e.g. 1234.4 becomes "$1,234".
    /// </summary>
    static string Usd(decimal amount) => amount.ToString("C0", CultureInfo.GetCultureInfo("en-US"));

    /// <summary>
    /// Truncates to at most max characters, e.g. ("charter", 4) gives "char"; shorter strings are
    /// returned unchanged.
    /// </summary>
    static string Cut(string s, int max) => s.Length > max ? s.Substring(0, max) : s;
}
