/*
 * Gathers the names the user knows from the client, fleet, crew, firm, operator, ranking and board
 * services into one LinkNames set and a LinkText matcher built from it, and turns link strings
 * into page or URL targets. ReadyAsync starts ReadAsync at most once a minute, or sooner after
 * Stale. ReadAsync starts the label, operator, region and company readings alongside the main one.
 * The operators and companies are read at most hourly, while the regions and labels are read until
 * one attempt succeeds. TargetOf handles the region, firm, clients and event prefixes itself and
 * hands anything else to the matcher, and Go opens a URL or navigates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BelveRo.App.Pages;
using BelveRo.Core.Airports;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Pilot;
using BelveRo.Core.Rankings;
using BelveRo.Data;

namespace BelveRo.App.Controls;

#pragma warning disable IDE1006 // The services are named lowercase

/// <summary>What you know turned into links: the firms and their groups, the companies your clients fly for, the
/// clients, the aircraft in your fleet, the hired pilots, the operators and the ranked airlines. Reads them from the
/// services and keeps them behind <see cref="Names"/>, one reading at a time, the page going on meanwhile.</summary>
/// <remarks>Instance: it reads the services and writes to the navigator, and the shell holds it (<see cref="Current"/>)
/// so that its <see cref="Text"/> can be every row's.</remarks>
public sealed class AppLinks(
    Navigator navigator,
    IClientService clients,
    IFleetService fleet,
    ICrewService crew,
    ILogger<AppLinks> logger,
    ICharterBoardService? board = null,
    IPilotService? pilot = null,
    IOperatorService? operators = null,
    IRankingService? rankings = null,
    CityProfileOptions? cities = null)
{
    /// <summary>How stale they are allowed to grow while somebody is looking at the page.</summary>
    private static readonly TimeSpan ReadEvery = TimeSpan.FromMinutes(1);

    /// <summary>How long the operators' and the companies' names are believed before they are read again.</summary>
    private static readonly TimeSpan OperatorsEvery = TimeSpan.FromHours(1);

    /// <summary>
    /// The primary constructor's parameters are kept in get-only properties of the same lowercase
    /// names, so the members below use them unchanged.
    /// </summary>
    private Navigator navigator { get; } = navigator;
    private IClientService clients { get; } = clients;
    private IFleetService fleet { get; } = fleet;
    private ICrewService crew { get; } = crew;
    private ILogger<AppLinks> logger { get; } = logger;

    /// <summary>The board behind <see cref="Regions"/> and the aircraft's types. Null when the shell doesn't give the
    /// links it, and then there are no regions and no labels.</summary>
    private ICharterBoardService? board { get; } = board;

    /// <summary>The service behind the pilots' ratings for the aircraft labels. Null when the shell doesn't give the
    /// links it, and then there are no labels.</summary>
    private IPilotService? pilot { get; } = pilot;

    /// <summary>The service behind the operators' names. Null when the shell doesn't give the links it, and then there
    /// are none.</summary>
    private IOperatorService? operators { get; } = operators;

    /// <summary>The service behind the airlines' names. Null when the shell doesn't give the links it, and then there
    /// are none.</summary>
    private IRankingService? rankings { get; } = rankings;

    /// <summary>The switch for the city pages (<see cref="CitiesOn"/>). Null when the shell doesn't give the links it,
    /// which leaves them off.</summary>
    private CityProfileOptions? cities { get; } = cities;

    /// <summary>The links the shell keeps.</summary>
    public static AppLinks? Current { get; set; }

    /// <summary>The names, as last read (an empty set until a catch-up has had one).</summary>
    public LinkNames Names { get; private set; } = LinkNames.None;

    /// <summary>The text matched by the newest of the names read.</summary>
    internal LinkText Text => _text;
    /// <summary>
    /// Starts out matching nothing, so Parse and TargetOf find no names before the first reading or
    /// Know.
    /// </summary>
    private LinkText _text = new(LinkNames.None);

    /// <summary>When they were last read (or given by <see cref="Know(LinkNames)"/>), and the reading under way.</summary>
    private DateTime _read;
    /// <summary>
    /// The ReadAsync task under way; ReadyAsync checks it so that a second reading never starts
    /// while one runs.
    /// </summary>
    private Task? _reading;
    /// <summary>
    /// Set only after both label sources succeed, and never cleared, so the labels are read once.
    /// </summary>
    private bool _labelsRead;
    /// <summary>
    /// Volatile, so a Stale call from another thread is seen by the next ReadyAsync without a lock.
    /// </summary>
    private volatile bool _stale;

    /// <summary>Whether the reading under way is one the callers wait for (the first one, or one asked for by
    /// <see cref="Stale"/>).</summary>
    private bool _waitForReading;

    /// <summary>The firms' names and their groups' names, to their ids; null when they can't be read.</summary>
    private async Task<IReadOnlyDictionary<string, Guid>?> FirmNamesAsync()
    {
        // The try covers both the call and the loop, so a failure anywhere gives null rather than
        // a partial map.
        try
        {
            var firms = new Dictionary<string, Guid>(StringComparer.Ordinal);
            foreach (var firm in await clients.FirmsAsync())
            {
                // TryAdd keeps the first id for a name: a repeated firm name, or a group name
                // equal to an earlier name, is skipped. Matching is ordinal, so names differing in
                // case are separate.
                firms.TryAdd(firm.Name, firm.Id);
                if (firm.GroupId is { } group && firm.GroupName is { Length: > 0 } groupName) firms.TryAdd(groupName, group);
            }

            return firms;
        }
        catch (Exception e)
        {
            logger.LogDebug(e, "Reading the firms' names failed");
            return null;
        }
    }

    /// <summary>The firms' names, with the company of each known client whose firm is among them.</summary>
    internal static IReadOnlyDictionary<string, Guid>? WithCompanies(
        IReadOnlyDictionary<string, Guid>? firms, IEnumerable<ClientSummary> known)
    {
        // Null and empty come back unchanged, so no company is added when no firm is known.
        if (firms is null || firms.Count == 0) return firms;
        // Holds the ids of firms and groups alike; a client's company counts only if its FirmId is
        // one of them.
        var chartered = firms.Values.ToHashSet();
        // A copy, so the caller's map is left alone. Example: firms {"Acme": A} with a client of
        // FirmId A and Company "Acme Air" add "Acme Air"→A, while a client of FirmId B is skipped.
        var names = new Dictionary<string, Guid>(firms, StringComparer.Ordinal);
        foreach (var client in known)
            if (client?.FirmId is { } firm && client.Company is { Length: > 0 } company && chartered.Contains(firm))
                names.TryAdd(client.Company, firm);
        return names;
    }

    /// <summary>Reads the operators' names, at most once per <see cref="OperatorsEvery"/>.</summary>
    private async Task ReadOperatorsAsync()
    {
        // _operatorsRead starts at its default, so the first call reads.
        if (operators is null || AppClock.UtcNow - _operatorsRead < OperatorsEvery) return;
        try { _operators = await operators.NamesAsync(); }
        catch (Exception e) { logger.LogDebug(e, "Reading the operators' names failed"); }
        // Stamped even after a failure, so a failing service is tried again only an hour later,
        // and _operators keeps the last names read.
        _operatorsRead = AppClock.UtcNow;
    }

    /// <summary>Splits a text into its links, by the names last read.</summary>
    public IReadOnlyList<LinkPart> Parse(string? text) => _text.Parse(text);

    /// <summary>Takes the names as given, as though they had just been read.</summary>
    internal void Know(LinkNames names)
    {
        // The matcher is built before anything is assigned, so Names, _text and _read change
        // together.
        var known = names;
        var text = new LinkText(names);
        var read = AppClock.UtcNow;
        Names = known;
        _text = text;
        _read = read;
    }

    /// <summary>Takes the regions as given, keyed by their ids.</summary>
    internal void Know(IEnumerable<Region> regions) =>
        _regions = regions.ToDictionary(r => r.Id, StringComparer.Ordinal);

    /// <summary>Where a link goes: a region, a firm, a set of clients on the Clients page or an event on the Charter
    /// board; the rest as the names read say.</summary>
    public LinkTarget? TargetOf(string goes)
    {
        // A region link may carry a badge after '#'. For example, "region:north#Arts" gives
        // "north" and "Arts", the City view "north#Arts" and the tip "Its arts on the City page".
        // Any other badge gets the resorts tip. With the city pages off, the badge is ignored.
        if (goes.StartsWith("region:", StringComparison.Ordinal))
        {
            var parts = goes["region:".Length..].Split('#', 2);
            // Split at most in two, so a further '#' stays in the badge.
            var (regionId, badge) = parts.Length == 2 ? (parts[0], parts[1]) : (goes["region:".Length..], "");
            if (badge.Length > 0 && CitiesOn)
                if (RegionTarget(regionId) is { } region)
                    return region with
                    {
                        View = $"{regionId}#{badge}",
                        Tip = $"{(badge == "Arts" ? "Its arts" : "Its resorts and seasons")} on the City page",
                    };
            return RegionTarget(regionId);
        }

        // A firm link needs a parseable Guid. A bad one gives null rather than falling through to
        // the names, and the view is rewritten in the Guid's own format.
        if (goes.StartsWith("firm:", StringComparison.Ordinal))
            return Guid.TryParse(goes["firm:".Length..], out var firm)
                ? new LinkTarget(typeof(ClientsPageViewModel), $"firm:{firm}", "What you know of this firm", null)
                : null;

        // When DrawChips reads ids and a label from the link, the tip counts the ids, as in
        // "Regulars: 3 of your clients on the Clients page".
        if (goes.StartsWith("clients:", StringComparison.Ordinal))
            return DrawChips.ReadClientsView(goes) is (var ids, var label)
                ? new LinkTarget(typeof(ClientsPageViewModel), goes, $"{label}: {ids.Count} of your clients on the Clients page", null)
                : null;

        // Needs "event:CODE|DAY" with a code DrawChips accepts as a field and a nonempty day;
        // otherwise the link falls through to the checks below.
        if (goes.StartsWith("event:", StringComparison.Ordinal) && goes["event:".Length..].Split('|', 2) is [var code, var day]
                                                                 && DrawChips.IsField(code) && day.Length > 0)
            return new LinkTarget(typeof(CharterBoardPageViewModel),
                CharterBoardPageViewModel.EventView(code, day), $"{day}: the jobs to it on the Charter board", null);

        // The tip is plural except at one: one event gives "1 event", two give "2 events".
        if (DrawChips.ReadEventsView(goes) is (_, var events))
            return new LinkTarget(typeof(CharterBoardPageViewModel), goes,
                $"Their jobs on the Charter board: {events.Count} event{(events.Count == 1 ? "" : "s")}", null);

        // Everything else depends on the names last read, so the same link can resolve differently
        // after a reading.
        return _text.TargetOf(goes);
    }

    /// <summary>Whether the city pages are switched on.</summary>
    public bool CitiesOn => cities?.Enabled is true;

    /// <summary>The regions the board names, keyed, as read: a region's city page or its first field is what
    /// <see cref="RegionTarget"/> says, by the switch and what the region has.</summary>
    private IReadOnlyDictionary<string, Region>? _regions;
    /// <summary>
    /// Never null: before the regions are read, each call hands back a new empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, Region> Regions => _regions ?? new Dictionary<string, Region>();

    /// <summary>Where a region goes: the city page when the profiles are on, the region's first field when they're not.</summary>
    public LinkTarget? RegionTarget(string regionId)
    {
        // An unknown id is still given a city page when the pages are on, named "The city".
        var region = _regions?.GetValueOrDefault(regionId);
        if (CitiesOn)
            return new LinkTarget(typeof(Pages.CityPageViewModel), regionId, (region?.Name ?? "The city") + ": what brings clients there", null);
        // Prefers FirstAirport, otherwise the ordinally first airport code. With no region the
        // whole test is null, so the name is read only when the region exists.
        if ((region?.FirstAirport ?? region?.Airports.Order(StringComparer.Ordinal).FirstOrDefault()) is { } first)
            return new LinkTarget(typeof(AirportPageViewModel), first,
                $"{first}, {region!.Name}'s first field: runways, weather and charts", null);
        return null;
    }

    /// <summary>Reads the regions from the board, once.</summary>
    private async Task ReadRegionsAsync()
    {
        // After one success _regions is set and never read again; a failure leaves it null, and
        // the next ReadAsync tries again.
        if (_regions is not null || board is null) return;
        try { _regions = (await board.RegionsAsync()).ToDictionary(r => r.Id, StringComparer.Ordinal); }
        catch (Exception e) { logger.LogDebug(e, "Reading the regions for the links failed"); }
    }

    /// <summary>Follows a link: one with a URL is opened through <see cref="OpenUrl"/> (a failure is only logged), the
    /// rest go to their page.</summary>
    public void Go(LinkTarget target)
    {
        // A URL takes the place of the page: when OpenUrl throws, the failure is logged and the
        // navigator is not called.
        if (target.Url is { } url) { try { OpenUrl(url); } catch (Exception e) { logger.LogDebug(e, "Opening {Url} failed", url); } }
        else navigator.To(target.Page, target.View);
    }

    /// <summary>Opens a URL through the shell; settable so that it can be replaced.</summary>
    internal Action<string> OpenUrl { get; set; } = url =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>Reads the aircraft's types and the pilots' ratings for the aircraft labels, until a reading succeeds.</summary>
    private async Task ReadLabelsAsync()
    {
        // Both sources are fetched at once; if either fails, WhenAll throws, _labelsRead stays
        // false, and the next reading retries.
        if (_labelsRead || board is null || pilot is null) return;
        try
        {
            var types = board.TypesAsync();
            var infos = pilot.InfosAsync();
            await Task.WhenAll(types, infos);
            // Result does not block here, since WhenAll has already finished both tasks.
            AircraftLabels.Know(types.Result, infos.Result);
            _labelsRead = true;
        }
        catch (Exception e) { logger.LogDebug(e, "Reading the aircraft's labels failed"); }
    }

    /// <summary>Catches the names up when they are stale; the first reading, or one asked for, is waited on.</summary>
    public Task ReadyAsync()
    {
        // A reading under way is handed to callers only when it is a waited-for one or nothing has
        // been read yet; other callers go on at once.
        if (_reading is { IsCompleted: false })
            return _waitForReading || _read == default ? _reading : Task.CompletedTask;

        // For example, if a reading finished at 10:00:00, a call at 10:00:40 does nothing, and one
        // at 10:01:05 starts a reading without waiting for it.
        if (!_stale && AppClock.UtcNow - _read < ReadEvery)
            return Task.CompletedTask;

        // Decided before _stale is cleared. A Stale call during a reading stays set, so the next
        // call after that reading starts another.
        _waitForReading = _read == default || _stale;
        _stale = false;
        _reading = ReadAsync();
        return _waitForReading ? _reading : Task.CompletedTask;
    }

    /// <summary>Asks for a catch-up without waiting for one: the next <see cref="ReadyAsync"/> reads again and waits
    /// for it.</summary>
    public void Stale() => _stale = true;

    /// <summary>Reads the names and everything else the links need.</summary>
    private async Task ReadAsync()
    {
        // The side readings catch their own failures, so they start outside the try and are
        // awaited even when the main reading fails.
        var labelsRead = ReadLabelsAsync();
        var operatorsRead = ReadOperatorsAsync();
        var regionsRead = ReadRegionsAsync();
        // Not awaited: the companies land in _companies for a later reading, and this one uses
        // whatever _companies already held.
        StartCompaniesRead();
        try
        {
            var known = clients.KnownAsync();
            var flown = fleet.FleetAsync();
            var hired = crew.HiredAsync();
            var firmsRead = FirmNamesAsync();
            // The operator reading is awaited before _operators is copied, so a fresh read is
            // included. A failure of the client, fleet, crew or firm reads goes to the catch and
            // leaves Names and _text as they were.
            await Task.WhenAll(known, flown, hired, operatorsRead, firmsRead);
            CardPrints.Know(known.Result);

            var firms = await firmsRead;
            // Fields are copied before Task.Run, so the build on the pool uses these values even
            // if another reading replaces them meanwhile.
            var operatorNames = _operators; var companies = _companies;
            (var names, _text) = await Task.Run(() =>
            {
                var pilots = new Dictionary<string, Guid>(StringComparer.Ordinal);
                // The clients' names go into pilots, with the first id kept for a repeated name.
                foreach (var client in known.Result) pilots.TryAdd(client.Name, client.Id);
                var built = new LinkNames(
                    pilots,
                    [.. flown.Result.Select(a => a.Aircraft.Registration)],
                    [.. hired.Result.Select(c => c.Pilot.Name)],
                    operatorNames,
                    WithCompanies(firms, known.Result),
                    companies);
                return (built, new LinkText(built));
            });
            Names = names;
        }
        catch (Exception e)
        {
            logger.LogDebug(e, "Reading the names for the links failed");
        }

        // _read is stamped even after a failure, so a failed reading still holds the next one off
        // for a minute and ends the first-reading wait.
        await Task.WhenAll(labelsRead, operatorsRead, regionsRead);
        _read = AppClock.UtcNow;
    }

    /// <summary>The operators' names, as last read; empty until a reading has them.</summary>
    private IReadOnlyCollection<string> _operators = [];
    private DateTime _operatorsRead;
    /// <summary>
    /// Starts a new companies reading only when none is running. A new one returns at once if the
    /// last was within the hour.
    /// </summary>
    private void StartCompaniesRead()
    {
        if (_companiesReading is { IsCompleted: false }) return;
        _companiesReading = ReadCompaniesAsync();
    }

    /// <summary>The airlines' names from the rankings' boards, to their codes; null until a reading has them.</summary>
    internal IReadOnlyDictionary<string, string>? Companies => _companies;
    private IReadOnlyDictionary<string, string>? _companies;
    private Task? _companiesReading;
    private DateTime _companiesRead;

    /// <summary>Reads the airlines' names from the rankings' two boards, at most once per <see cref="OperatorsEvery"/>.</summary>
    internal async Task ReadCompaniesAsync()
    {
        // The same hourly gate as the operators, stamped after a failure too.
        if (rankings is null || AppClock.UtcNow - _companiesRead < OperatorsEvery) return;
        try
        {
            var hours = rankings.TableAsync(RankingMeasure.HoursFlown, RankingPeriod.AllTime, "", false);
            var revenue = rankings.TableAsync(RankingMeasure.Revenue, RankingPeriod.AllTime, "", false);
            await Task.WhenAll(hours, revenue);
            // Rows from both boards are pooled. NPC rows, hidden rows and rows without a code or a
            // name are dropped.
            var boards = hours.Result.Rows.Concat(revenue.Result.Rows)
                .Where(r => r is { IsNpc: false, Hidden: false } && r.Code is { Length: > 0 } && r.Name.Length > 0).ToList();
            // A name two airlines share is dropped
            _companies = boards.GroupBy(r => r.Name, StringComparer.Ordinal)
                .Where(g => g.Select(r => r.Id).Distinct().Count() == 1)
                .ToDictionary(g => g.Key, g => g.First().Code, StringComparer.Ordinal);
        }
        catch (Exception e) { logger.LogDebug(e, "Reading the companies' names failed"); }
        _companiesRead = AppClock.UtcNow;
    }
}
