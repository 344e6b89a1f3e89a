/*
 * The desktop's way into the shared world. The server is ServerUrl in settings.json in the data
 * folder (the agent reads the same entry; https, or http only on this machine), else the built-in
 * one. One HttpClient backs the account client (sign-in, renewals, the account's errands), the
 * session's tokens (kept between runs, sealed, in the data folder) and the game's CharterApi.
 * Enter hands that api to RemoteServices, which every game contract's proxy goes through, so no
 * game call leaves this PC before a company is entered. The company and the settings read here
 * are also kept in the account's read cache, which is how a company opens read-only when the
 * server can't be reached (EnterOffline); once it answers again, the kept sign-in is taken up and
 * that company entered (SignInAgainAsync). Hubs (tracker, sim, company news) are made on request
 * over the same address and tokens.
 */
using System.Net.Http;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BelveRo.Contracts;
using BelveRo.Online;

namespace BelveRo.App;

/// <summary>The signed-in account on the shared-world server, and the company it plays there.</summary>
public sealed class SharedWorld : ISharedAccounts
{
    /// <summary>Where the shared world is when settings.json names no server: the same default the agent has.</summary>
    public const string DefaultServer = "https://api.solrevo.app/";

    /// <summary>The read cache's member names for what the opening reads itself.</summary>
    private const string CompanyRead = "shared.company", SettingsRead = "shared.settings";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly RemoteServices _services;
    private readonly ILogger<SharedWorld> _logger;
    private readonly ProtectedTokenStore _store;
    private readonly AccountClient _accounts;
    private readonly object _gate = new();
    private TrackerConnection? _tracker;
    private CompanyNewsClient? _news;
    private Guid? _company;
    private string? _offlineEmail;

    public SharedWorld(RemoteServices services, ILogger<SharedWorld> logger, TimeProvider time)
    {
        _services = services;
        _logger = logger;
        ServerUrl = ReadServerUrl(logger);
        Http = new HttpClient { BaseAddress = ServerUrl, Timeout = Timeout.InfiniteTimeSpan };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        _accounts = new AccountClient(Http, time);
        _store = new ProtectedTokenStore(Path.Combine(AppPaths.DataDirectory, "sign-in.json"));
        Tokens = new SessionTokens(_accounts, _store, time);
        // A refused token renews once for every client that sent it (RenewRefused), not once each.
        Api = new CharterApi(Http, async ct => await Tokens.AccessTokenAsync(ct) ?? "", Tokens.RenewAsync)
        {
            RenewRefused = Tokens.RenewAsync,
        };
        Api.ReachableChanged += OnReachableChanged;
        Tokens.Expired += () => Expired?.Invoke();
        services.Wrote += () => Wrote?.Invoke();
    }

    /// <summary>How this program names itself to the server.</summary>
    public static string UserAgent => "CharterInc/" + AppPaths.Version.Split('+')[0];

    public Uri ServerUrl { get; }

    public string ServerName => Api.ServerName;

    public HttpClient Http { get; }

    /// <summary>The game's api on the server; its calls carry the session's token.</summary>
    public CharterApi Api { get; }

    public SessionTokens Tokens { get; }

    /// <summary>The account signed in, or opened read-only.</summary>
    public string? Email => Tokens.Email ?? _offlineEmail;

    /// <summary>The account signed in last on this PC, kept with its sign-in.</summary>
    public string? LastEmail => _store.LastEmail;

    /// <summary>Whether a company has been entered, so the game's calls go to the server.</summary>
    public bool Shared => _services.Shared;

    public bool Reachable => Api.Reachable;

    /// <summary>Since when the server hasn't answered; null while it does.</summary>
    public DateTime? DownSinceUtc { get; private set; }

    /// <summary>The oldest kept answer shown since the server last answered.</summary>
    public DateTime? OldestShownUtc => _services.Cache.OldestShownUtc;

    /// <summary>The server's answering changed (true: it answers again).</summary>
    public event Action<bool>? ReachableChanged;

    /// <summary>The sign-in ended and can't be renewed.</summary>
    public event Action? Expired;

    /// <summary>A write reached the server.</summary>
    public event Action? Wrote;

    /// <summary>The server answers again with another company for this account than the one entered.</summary>
    public event Action? CompanyChanged;

    /// <summary>The live state of one of the company's flights, from the company's hub.</summary>
    public event Action<FlightLiveState>? FlightLive;

    public async Task SignInAsync(string email, string password, bool remember, CancellationToken ct = default) =>
        await SignInAsync(email, password, remember, null, ct);

    public async Task SignInAsync(string email, string password, bool remember, string? code, CancellationToken ct = default)
    {
        await Tokens.SignInAsync(email, password, remember, code, ct);
        SignedIn(Tokens.Email!);
    }

    /// <summary>Takes up the sign-in kept from an earlier run; false when there is none.</summary>
    public async Task<bool> ResumeAsync(CancellationToken ct)
    {
        if (!await Tokens.ResumeAsync(ct)) return false;
        SignedIn(Tokens.Email!);
        return true;
    }

    public Task RegisterAsync(string email, string password, CancellationToken ct = default) =>
        _accounts.RegisterAsync(email.Trim(), password, ct);

    public Task ResendConfirmationAsync(string email, CancellationToken ct = default) =>
        _accounts.ResendConfirmationAsync(email.Trim(), ct);

    public Task ForgotPasswordAsync(string email, CancellationToken ct = default) =>
        _accounts.ForgotPasswordAsync(email.Trim(), ct);

    public Task ResetPasswordAsync(string email, string code, string newPassword, CancellationToken ct = default) =>
        _accounts.ResetPasswordAsync(email.Trim(), code.Trim(), newPassword, ct);

    /// <summary>The account's company; null when it has none. Read-only or unreachable, the one last read.</summary>
    public async Task<CompanyResponse?> CompanyAsync()
    {
        try
        {
            var company = await Api.CompanyAsync();
            _services.Cache.Put(CompanyRead, "", JsonSerializer.SerializeToElement(company, Json));
            return company;
        }
        catch (Exception ex) when (CantReach(ex) && _services.Cache.Shown(CompanyRead, "") is { } kept)
        {
            return kept.Value.Deserialize<CompanyResponse>(Json);
        }
    }

    /// <summary>The game's settings as the server gives them; unreachable, the ones last read (null: none).</summary>
    public async Task<JsonElement?> SettingsAsync()
    {
        try
        {
            var settings = await Api.SettingsAsync();
            _services.Cache.Put(SettingsRead, "", settings);
            return settings;
        }
        catch (Exception ex) when (CantReach(ex))
        {
            if (_services.Cache.Shown(SettingsRead, "") is { } kept) return kept.Value;
            if (_offlineEmail is not null) return null;
            throw;
        }
    }

    /// <summary>Enters the company: from now on the game's calls go to the server.</summary>
    public void Enter(Guid? company)
    {
        _company = company;
        if (company is { } id) _services.Cache.Company(id);
        _services.Api = Api;
        _logger.LogInformation("Entered the shared world at {Server}{Company}", ServerName, company is null ? " (no company yet)" : "");
    }

    /// <summary>The account whose company can open read-only: the last one, when this PC kept its reads.</summary>
    public string? OfflineAccount() =>
        LastEmail is { } email && File.Exists(CacheFile(email)) ? email : null;

    /// <summary>Opens the account read-only, on what this PC last read for it.</summary>
    public void EnterOffline(string email)
    {
        _offlineEmail = email;
        _services.Cache.Attach(CacheFile(email));
        _services.Api = Api;
        Api.SetReachable(false);
    }

    /// <summary>
    /// After a read-only open, the server answers again: the kept sign-in is taken up (ResumeAsync),
    /// then the company opened read-only is entered and checked against the server's.
    /// </summary>
    public async Task SignInAgainAsync()
    {
        if (_offlineEmail is null) return;
        try
        {
            var shown = _services.Cache.FileCompany;
            if (!await ResumeAsync(CancellationToken.None)) return;
            Enter(shown);
            if (shown is { } id) await CheckCompanyAsync(id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The kept sign-in couldn't be taken up now the server answers");
        }
    }

    /// <summary>Undoes EnterOffline; false, so the caller shows the login screen.</summary>
    public bool LeaveOffline()
    {
        _offlineEmail = null;
        _services.Api = null;
        _services.Cache.Detach();
        return false;
    }

    /// <summary>Forgets what this PC read, here and on disk.</summary>
    public void ForgetReads() => _services.ForgetReads();

    /// <summary>Keeps the reads on disk less often while a flight is flown.</summary>
    public void CacheWhileFlying(bool flying) =>
        _services.Cache.Every = flying ? ReadCache.SaveEveryFlying : ReadCache.SaveEvery;

    /// <summary>Signs out: the kept sign-in, the company and the hubs go.</summary>
    public void SignOut()
    {
        _services.Cache.Save();
        Tokens.SignOut();
        _services.Api = null;
        _services.Cache.Detach();
        _company = null;
        _offlineEmail = null;
        lock (_gate)
        {
            _tracker?.DisposeAsync();
            _news?.DisposeAsync();
            _tracker = null;
            _news = null;
        }
    }

    /// <summary>The tracker hub, one per run, started on first request.</summary>
    public TrackerConnection Tracker()
    {
        lock (_gate)
        {
            if (_tracker is null)
            {
                _tracker = TrackerConnection.Create(ServerUrl, () => Tokens.AccessTokenAsync(), true,
                    o => o.Headers["User-Agent"] = UserAgent);
                _ = _tracker.StartAsync();
            }
            return _tracker;
        }
    }

    /// <summary>The sim hub, for the caller to start, registering with what register gives.</summary>
    public SimHubClient SimHub(Func<SimRegister> register) =>
        SimHubClient.Create(ServerUrl, () => Tokens.AccessTokenAsync(), register,
            o => o.Headers["User-Agent"] = UserAgent);

    /// <summary>Listens to the company's hub: each line of news, and each reconnect (to catch up on the gap).</summary>
    public void ListenForNews(Action<CompanyNewsMessage> news, Action reconnected)
    {
        CompanyNewsClient client;
        lock (_gate)
        {
            client = _news ??= CompanyNewsClient.Create(ServerUrl, async () => await Tokens.AccessTokenAsync() ?? "",
                o => o.Headers["User-Agent"] = UserAgent);
        }
        client.News += news;
        client.Flight += state => FlightLive?.Invoke(state);
        client.Reconnected += reconnected;
        _ = StartNewsAsync(client);
    }

    private async Task StartNewsAsync(CompanyNewsClient client)
    {
        try { await client.StartAsync(); }
        catch (Exception ex) { _logger.LogWarning(ex, "The company's news hub couldn't start"); }
    }

    /// <summary>The one sentence to show for a failure.</summary>
    public string Problem(Exception ex) => ex switch
    {
        TwoFactorNeededException => ex.Message,
        AccountException { Detail: { Length: > 0 } detail } => detail,
        _ when CantReach(ex) => $"The shared world ({ServerName}) can't be reached.",
        _ => ex.Message,
    };

    /// <summary>Whether the failure was the server not answering, rather than an answer.</summary>
    public static bool CantReach(Exception ex) => Failure.Unreachable(ex) || ex is ServerUnreachableException;

    /// <summary>The account's own folder on this PC.</summary>
    public static string FolderOf(string email) => AppPaths.FolderOf(email);

    /// <summary>An account as the log names it: the first letter and the domain.</summary>
    public static string LogName(string? email) =>
        email?.Trim() is { Length: > 0 } e && e.IndexOf('@') is var at and > 0
            ? e[0] + "…" + e[at..]
            : "(no account)";

    /// <summary>A company's public profile page, by its airline code.</summary>
    public static string CompanyPageUrl(string code) => "https://skyranks.example/companies/" + Uri.EscapeDataString(code);

    /// <summary>Whether the server's accounts are made on its website rather than in the program: the built-in server's are.</summary>
    public static bool SignsUpOnWebsite(string serverName) =>
        string.Equals(serverName, new Uri(DefaultServer).Host, StringComparison.OrdinalIgnoreCase);

    private static string CacheFile(string email) => Path.Combine(AppPaths.FolderOf(email), "reads.json.gz");

    private void SignedIn(string email)
    {
        _offlineEmail = null;
        Directory.CreateDirectory(AppPaths.FolderOf(email));
        _services.Cache.Attach(CacheFile(email));
        _logger.LogInformation("Signed in to {Server} as {Account}", ServerName, LogName(email));
    }

    private void OnReachableChanged(bool reachable)
    {
        DownSinceUtc = reachable ? null : DownSinceUtc ?? AppClock.UtcNow;
        ReachableChanged?.Invoke(reachable);
        if (reachable && _company is { } entered && Tokens.SignedIn) _ = CheckCompanyAsync(entered);
    }

    /// <summary>Back in touch: the company may have been closed or made anew on another PC meanwhile.</summary>
    private async Task CheckCompanyAsync(Guid entered)
    {
        try
        {
            if ((await Api.CompanyAsync())?.Id != entered) CompanyChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "The company couldn't be checked after the server answered again");
        }
    }

    /// <summary>settings.json's ServerUrl as the agent takes it (https, or http on this machine), else the default.</summary>
    private static Uri ReadServerUrl(ILogger logger)
    {
        try
        {
            if (PlayerSettings.Load().ServerUrl is { Length: > 0 } configured)
            {
                if (Uri.TryCreate(configured.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var url) &&
                    (url.Scheme == "https" ||
                     (url.Scheme == "http" && (url.IsLoopback || url.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)))))
                    return url;
                logger.LogWarning("settings.json's ServerUrl ({Url}) isn't taken: the built-in server instead", configured);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "settings.json couldn't be read: the built-in server");
        }
        return new Uri(DefaultServer);
    }
}
