/*
 * Stands in for the game server's sign-in service: accounts with hashed passwords, bearer access
 * and refresh tokens, linked devices with their own tokens, and the company an account owns (the
 * "AccountId" shadow property on Company). Accounts, refresh tokens and devices are kept in
 * accounts.json in the server's data folder; access tokens and pending links live in memory. Mail
 * (a confirmation, a reset code) goes to the log. Two-factor is never on.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BelveRo.Core.Domain;
using BelveRo.Data;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BelveRo.GameServer;

public sealed class Account
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string? ResetCode { get; set; }
    public DateTime? ResetUntilUtc { get; set; }
}

public sealed class Device
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AccountId { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string TokenHash { get; set; } = "";
    public DateTime LinkedUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public string Version { get; set; } = "";
}

/// <summary>A device's ask to be linked, waiting for a signed-in pilot to approve its code.</summary>
public sealed record DeviceLink(string Secret, string Code, string Name, string Kind, DateTime AskedUtc, DateTime ExpiresUtc, string Terms)
{
    public Guid? ApprovedBy { get; set; }
}

/// <summary>The accounts, their tokens and devices.</summary>
public sealed class Accounts(GamePaths paths, IDbContextFactory<SaveDbContext> saves, TimeProvider time, ILogger<Accounts> log)
{
    public static readonly TimeSpan AccessLife = TimeSpan.FromHours(1);
    private static readonly TimeSpan RefreshLife = TimeSpan.FromDays(30);
    public const int MaxDevices = 10;

    private sealed class Book
    {
        public List<Account> Accounts { get; set; } = [];
        public List<Device> Devices { get; set; } = [];
        /// <summary>Refresh token hash → account and expiry.</summary>
        public Dictionary<string, (Guid Account, DateTime Until)> Refresh { get; set; } = [];
    }

    private readonly object _gate = new();
    private Book? _book;
    private readonly ConcurrentDictionary<string, (Guid Account, DateTime Until)> _access = new();
    public ConcurrentDictionary<string, DeviceLink> Links { get; } = new();

    private string FilePath => Path.Combine(paths.DataDirectory, "accounts.json");
    private DateTime Now => time.GetUtcNow().UtcDateTime;

    private Book Data => _book ??= File.Exists(FilePath)
        ? JsonSerializer.Deserialize<Book>(File.ReadAllText(FilePath), Json) ?? new()
        : new();

    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };

    private void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Data, Json));

    public static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    public static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(salt) + "." + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));
    }

    private static bool PasswordMatches(string password, string hash)
    {
        var parts = hash.Split('.');
        return parts.Length == 2 && CryptographicOperations.FixedTimeEquals(
            Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 100_000, HashAlgorithmName.SHA256, 32),
            Convert.FromBase64String(parts[1]));
    }

    public Account? Find(string email)
    {
        lock (_gate) return Data.Accounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public Account? Find(Guid id)
    {
        lock (_gate) return Data.Accounts.FirstOrDefault(a => a.Id == id);
    }

    /// <summary>What is wrong with a new account, by field; empty when it can be made.</summary>
    public Dictionary<string, string[]> Register(string? email, string? password)
    {
        Dictionary<string, string[]> problems = [];
        if (email is not { Length: > 3 } || !email.Contains('@'))
            problems["InvalidEmail"] = [$"Email '{email}' is invalid."];
        PasswordProblem(password, problems);
        lock (_gate)
        {
            if (problems.Count == 0 && Find(email!) is not null)
                problems["DuplicateUserName"] = [$"Username '{email}' is already taken."];
            if (problems.Count > 0) return problems;
            Data.Accounts.Add(new Account { Email = email!.Trim(), PasswordHash = HashPassword(password!) });
            Save();
        }
        log.LogInformation("Account {Email} made; it needs no confirmation here", email);
        return problems;
    }

    private static void PasswordProblem(string? password, Dictionary<string, string[]> problems)
    {
        if (password is not { Length: >= 6 })
            problems["PasswordTooShort"] = ["Passwords must be at least 6 characters."];
    }

    /// <summary>The account a right password signs in; null for a wrong one.</summary>
    public Account? Verify(string? email, string? password)
    {
        var account = email is null ? null : Find(email);
        return account is not null && password is not null && PasswordMatches(password, account.PasswordHash) ? account : null;
    }

    /// <summary>Tokens for a right password; null for a wrong one.</summary>
    public object? SignIn(string? email, string? password) => Verify(email, password) is { } account ? Tokens(account.Id) : null;

    /// <summary>New tokens for a refresh token, which is used up; null when it is unknown or lapsed.</summary>
    public object? Refresh(string? refreshToken)
    {
        if (refreshToken is null) return null;
        Guid account;
        lock (_gate)
        {
            if (!Data.Refresh.Remove(Hash(refreshToken), out var grant) || grant.Until < Now) return null;
            account = grant.Account;
            Save();
        }
        return Tokens(account);
    }

    private object Tokens(Guid account)
    {
        string access = NewToken(), refresh = NewToken();
        _access[Hash(access)] = (account, Now + AccessLife);
        lock (_gate)
        {
            foreach (var lapsed in Data.Refresh.Where(r => r.Value.Until < Now).Select(r => r.Key).ToList())
                Data.Refresh.Remove(lapsed);
            Data.Refresh[Hash(refresh)] = (account, Now + RefreshLife);
            Save();
        }
        return new { tokenType = "Bearer", accessToken = access, expiresIn = (long)AccessLife.TotalSeconds, refreshToken = refresh };
    }

    public void ForgotPassword(string? email)
    {
        if (email is null || Find(email) is not { } account) return;
        lock (_gate)
        {
            account.ResetCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            account.ResetUntilUtc = Now.AddHours(1);
            Save();
        }
        // Where a mail would go.
        log.LogWarning("Password reset code for {Email}: {Code}", account.Email, account.ResetCode);
    }

    /// <summary>What is wrong with a reset, by field: its code, else its new password; empty when the password is set.</summary>
    public Dictionary<string, string[]> ResetPassword(string? email, string? code, string? newPassword)
    {
        Dictionary<string, string[]> problems = [];
        var account = email is null ? null : Find(email);
        lock (_gate)
        {
            if (account?.ResetCode is null || !string.Equals(account.ResetCode, code, StringComparison.OrdinalIgnoreCase) || account.ResetUntilUtc < Now)
                return new() { ["InvalidToken"] = ["Invalid token."] };
            PasswordProblem(newPassword, problems);
            if (problems.Count > 0) return problems;
            account.PasswordHash = HashPassword(newPassword!);
            account.ResetCode = null;
            Save();
        }
        return problems;
    }

    /// <summary>Who a bearer token signs in: the account, and the device when it is a device's token.</summary>
    public (Guid Account, Guid? Device)? Bearer(string token)
    {
        var hash = Hash(token);
        if (_access.TryGetValue(hash, out var access))
            return access.Until > Now ? (access.Account, null) : null;
        lock (_gate)
        {
            if (Data.Devices.FirstOrDefault(d => d.TokenHash == hash) is not { } device) return null;
            device.LastSeenUtc = Now;
            return (device.AccountId, device.Id);
        }
    }

    // ── Devices ──────────────────────────────────────────────────────────────

    public DeviceLink Ask(string name, string kind)
    {
        foreach (var lapsed in Links.Values.Where(l => l.ExpiresUtc < Now)) Links.TryRemove(lapsed.Code, out _);
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
        var link = new DeviceLink(NewToken(), code, name, kind, Now, Now.AddMinutes(10),
            $"Link \"{name}\" ({kind}) to your account: it plays as you, with your company, until you unlink it.");
        Links[code] = link;
        return link;
    }

    public IReadOnlyList<Device> Devices(Guid account)
    {
        lock (_gate) return Data.Devices.Where(d => d.AccountId == account).ToList();
    }

    /// <summary>The device and its token once the link is approved; null while it waits.</summary>
    public (Device Device, string Token)? Claim(DeviceLink link, string version)
    {
        if (link.ApprovedBy is not { } account || !Links.TryRemove(link.Code, out _)) return null;
        var token = NewToken();
        var device = new Device
        {
            AccountId = account, Name = link.Name, Kind = link.Kind, TokenHash = Hash(token),
            LinkedUtc = Now, LastSeenUtc = Now, Version = version,
        };
        lock (_gate)
        {
            Data.Devices.Add(device);
            Save();
        }
        return (device, token);
    }

    public bool Unlink(Guid account, Guid device)
    {
        lock (_gate)
        {
            if (Data.Devices.RemoveAll(d => d.Id == device && d.AccountId == account) == 0) return false;
            Save();
            return true;
        }
    }

    // ── The account's company ────────────────────────────────────────────────

    /// <summary>The live company the account owns, read outside any company scope.</summary>
    public async Task<Company?> CompanyOfAsync(Guid account, CancellationToken ct = default)
    {
        await using var db = await saves.CreateDbContextAsync(ct);
        return await db.Companies.AsNoTracking()
            .Where(c => EF.Property<Guid?>(c, SaveDbContext.CompanyAccount) == account && c.DeletedUtc == null)
            .OrderBy(c => c.CreatedUtc).FirstOrDefaultAsync(ct);
    }
}

/// <summary>The account of a company, and whether it is an admin's (the settings' GameServer:Admins e-mails).</summary>
public sealed class ServerAccountDirectory(Accounts accounts, IDbContextFactory<SaveDbContext> saves, IConfiguration config) : AccountDirectory
{
    public override async Task<Guid?> AccountOfAsync(Guid companyId, CancellationToken ct = default)
    {
        await using var db = await saves.CreateDbContextAsync(ct);
        return await db.Companies.IgnoreQueryFilters().Where(c => c.Id == companyId)
            .Select(c => EF.Property<Guid?>(c, SaveDbContext.CompanyAccount)).FirstOrDefaultAsync(ct);
    }

    public override async Task<bool> IsAdminAsync(Guid companyId, CancellationToken ct = default)
        => await AccountOfAsync(companyId, ct) is { } account && IsAdmin(account);

    public bool IsAdmin(Guid account)
        => accounts.Find(account) is { } a && (config.GetSection("GameServer:Admins").Get<string[]>() ?? [])
            .Contains(a.Email, StringComparer.OrdinalIgnoreCase);
}

/// <summary>Signs a request in from its bearer token: the header, or access_token on a hub's address.</summary>
public sealed class BearerHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, Accounts accounts)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string Name = "Bearer";
    public const string AccountClaim = "account";
    public const string DeviceClaim = "device";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string? token = Request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? header[7..].Trim()
            : Request.Path.StartsWithSegments("/hubs") ? Request.Query["access_token"].ToString() : null;
        if (string.IsNullOrEmpty(token)) return Task.FromResult(AuthenticateResult.NoResult());
        if (accounts.Bearer(token) is not { } who) return Task.FromResult(AuthenticateResult.Fail("Unknown or lapsed token."));

        List<Claim> claims = [new(AccountClaim, who.Account.ToString())];
        if (who.Device is { } device) claims.Add(new(DeviceClaim, device.ToString()));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, Name)), Name)));
    }
}

public static class Who
{
    public static Guid Account(this ClaimsPrincipal user) => Guid.Parse(user.FindFirstValue(BearerHandler.AccountClaim)!);

    public static Guid? Device(this ClaimsPrincipal user) => user.FindFirstValue(BearerHandler.DeviceClaim) is { } d ? Guid.Parse(d) : null;
}
