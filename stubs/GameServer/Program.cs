/*
 * A stand-in for the game's server, which is not in the code base: it hosts 005's game
 * (GameServices.AddLannetroGame over economy.json and data/ beside this program, with a data folder
 * of its own: GameServer:DataDirectory) behind the routes and hubs the desktop program and the
 * agent call. Here: the host, the account and company routes, settings, health, a shared flight's
 * page and the remote calls. Accounts.cs signs in, Devices.cs links agents, Flights.cs runs flight
 * sessions, Hubs.cs holds the three hubs and the timers. It listens on 127.0.0.1:5080 (appsettings.json).
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using BelveRo.Contracts;
using BelveRo.Core.Companies;
using BelveRo.Core.Domain;
using BelveRo.Data;
using BelveRo.GameServer;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
// The environment and the command line still win over economy.json (the feeds stand-in's addresses, say).
builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "economy.json"))
    .AddEnvironmentVariables().AddCommandLine(args);
var dataDirectory = builder.Configuration["GameServer:DataDirectory"] is { Length: > 0 } configured
    ? Path.GetFullPath(configured)
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelveRo.GameServer");
var paths = new GamePaths { DataDirectory = dataDirectory };

builder.Services.AddLannetroGame(builder.Configuration, paths);
builder.Services.AddSingleton<Accounts>();
builder.Services.AddSingleton<ServerAccountDirectory>();
builder.Services.AddSingleton<AccountDirectory>(sp => sp.GetRequiredService<ServerAccountDirectory>());
builder.Services.AddSingleton<PlayerFlights>();
builder.Services.AddSingleton<IPlayerFlightSource>(sp => sp.GetRequiredService<PlayerFlights>());
builder.Services.AddSingleton<SimRelay>();
builder.Services.AddHostedService<NewsRelay>();
builder.Services.AddHostedService<CompanyCatchUp>();

builder.Services.AddAuthentication(BearerHandler.Name).AddScheme<AuthenticationSchemeOptions, BearerHandler>(BearerHandler.Name, null);
builder.Services.AddAuthorization();
builder.Services.AddSignalR().AddMessagePackProtocol();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();

app.MapGet("health/ready", () => Results.Ok());
// A shared flight's page, at economy.json's Sharing:LinkBase ("share/") + its id: PublicAsync's data, else 404.
app.MapGet("share/{id}", async (string id, FlightShareService shares, HttpContext http) =>
    await shares.PublicAsync(id, http.RequestAborted) is { } flight ? Results.Json(flight) : Results.NotFound());

// ── Account ──────────────────────────────────────────────────────────────────
var account = app.MapGroup("api/v1/account");
account.MapPost("register", (Credentials body, Accounts accounts) =>
    accounts.Register(body.Email, body.Password) is { Count: > 0 } problems ? Results.ValidationProblem(problems) : Results.Ok());
account.MapPost("login", (Credentials body, Accounts accounts) =>
    accounts.SignIn(body.Email, body.Password) is { } tokens ? Results.Json(tokens) : Results.Problem(statusCode: 401, detail: "Failed"));
account.MapPost("refresh", (RefreshBody body, Accounts accounts) =>
    accounts.Refresh(body.RefreshToken) is { } tokens ? Results.Json(tokens) : Results.Problem(statusCode: 401, detail: "Failed"));
account.MapPost("resendConfirmationEmail", (Credentials body, ILogger<Accounts> log) =>
{
    log.LogInformation("Accounts need no confirmation here ({Email})", body.Email);
    return Results.Ok();
});
account.MapPost("forgotPassword", (Credentials body, Accounts accounts) =>
{
    accounts.ForgotPassword(body.Email);
    return Results.Ok();
});
account.MapPost("resetPassword", (ResetBody body, Accounts accounts) =>
    accounts.ResetPassword(body.Email, body.ResetCode, body.NewPassword) is { Count: > 0 } problems ? Results.ValidationProblem(problems) : Results.Ok());

// ── Settings ─────────────────────────────────────────────────────────────────
app.MapGet("api/v1/settings", (IServiceProvider sp) => Results.Json(ClientSettings.Write(t => sp.GetRequiredService(t))))
    .RequireAuthorization();

// ── Companies ────────────────────────────────────────────────────────────────
app.MapGet("api/v1/companies/mine", (HttpContext http, IServiceProvider sp) =>
    Server.ForCompanyAsync(http, async id => Results.Json(await Server.CompanyAsync(sp, id, http.RequestAborted))))
    .RequireAuthorization();

app.MapPost("api/v1/companies", async (CreateCompanyRequest body, HttpContext http, Accounts accounts, NewGameService newGame,
    IDbContextFactory<SaveDbContext> saves, IServiceProvider sp) =>
{
    var owner = http.User.Account();
    if (await accounts.CompanyOfAsync(owner, http.RequestAborted) is not null)
        return Server.Problem(409, ErrorCodes.CompanyExists, "This account has a company already.");
    if (string.IsNullOrWhiteSpace(body.Name) || body.Name.Trim().Length > 40)
        return Server.Problem(400, ErrorCodes.InvalidCompany, "A company's name takes 1 to 40 characters.");

    var home = body.HomeBaseIcao.Trim().ToUpperInvariant();
    await using (var world = await sp.GetRequiredService<IDbContextFactory<WorldDbContext>>().CreateDbContextAsync(http.RequestAborted))
        if (!await world.Airports.AnyAsync(a => a.Icao == home, http.RequestAborted))
            return Server.Problem(400, ErrorCodes.HomeBaseUnknown, $"{home} isn't on the airport list.");
    Company company;
    try
    {
        using (CompanyScope.For(Guid.NewGuid()))
            company = await newGame.CreateCareerAsync(body.Name.Trim(), home, paths.AircraftCsvPath,
                body.AirlineCode, body.TelephonyCallsign, http.RequestAborted);
    }
    catch (DbUpdateException)
    {
        return Server.CodeTaken();
    }

    await using (var db = await saves.CreateDbContextAsync(http.RequestAborted))
    {
        var stored = await db.Companies.SingleAsync(c => c.Id == company.Id, http.RequestAborted);
        db.Entry(stored).Property(SaveDbContext.CompanyAccount).CurrentValue = owner;
        await db.SaveChangesAsync(http.RequestAborted);
    }
    return Results.Json(await Server.CompanyAsync(sp, company.Id, http.RequestAborted));
}).RequireAuthorization();

app.MapPost("api/v1/companies/mine/close", async (HttpContext http, IDbContextFactory<SaveDbContext> saves, TimeProvider time) =>
    await Server.ForCompanyAsync(http, async id =>
    {
        var now = time.GetUtcNow().UtcDateTime;
        await using var db = await saves.CreateDbContextAsync(http.RequestAborted);
        await AcquisitionService.EndForCloseAsync(db, id, now, http.RequestAborted);
        await JetCardService.EndAllForCloseAsync(db, id, now, http.RequestAborted);
        (await db.Companies.SingleAsync(c => c.Id == id, http.RequestAborted)).DeletedUtc = now;
        await db.SaveChangesAsync(http.RequestAborted);
        return Results.NoContent();
    })).RequireAuthorization();

app.MapPut("api/v1/companies/mine/logo", async (HttpContext http, IDbContextFactory<SaveDbContext> saves, TimeProvider time) =>
    await Server.ForCompanyAsync(http, async id =>
    {
        using var read = new MemoryStream();
        await http.Request.Body.CopyToAsync(read, http.RequestAborted);
        var bytes = read.ToArray();
        bool png = bytes.AsSpan().StartsWith((byte[])[0x89, 0x50, 0x4E, 0x47]), jpeg = bytes.AsSpan().StartsWith((byte[])[0xFF, 0xD8, 0xFF]);
        if (bytes.Length is 0 or > CompanyLooks.MaxImageBytes || !png && !jpeg)
            return Server.Problem(400, ErrorCodes.Invalid, "A logo is a PNG or JPEG of 2 MB at most.");

        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        await using var db = await saves.CreateDbContextAsync(http.RequestAborted);
        db.CompanyLogos.RemoveRange(db.CompanyLogos.Where(l => l.CompanyId == id));
        db.CompanyLogos.Add(new CompanyLogo { CompanyId = id, Hash = hash, Bytes = bytes, UploadedUtc = time.GetUtcNow().UtcDateTime });
        (await db.Companies.SingleAsync(c => c.Id == id, http.RequestAborted)).LogoImageHash = hash;
        await db.SaveChangesAsync(http.RequestAborted);
        return Results.Json(new LogoUploadResponse(CompanyLooks.OwnImagePath(hash)));
    })).RequireAuthorization();

app.MapDelete("api/v1/companies/mine/logo", async (HttpContext http, IDbContextFactory<SaveDbContext> saves) =>
    await Server.ForCompanyAsync(http, async id =>
    {
        await using var db = await saves.CreateDbContextAsync(http.RequestAborted);
        db.CompanyLogos.RemoveRange(db.CompanyLogos.Where(l => l.CompanyId == id));
        (await db.Companies.SingleAsync(c => c.Id == id, http.RequestAborted)).LogoImageHash = null;
        await db.SaveChangesAsync(http.RequestAborted);
        return Results.NoContent();
    })).RequireAuthorization();

// A company's logo: its own ("mine") or another's by its airline code.
app.MapGet("api/v1/companies/{code}/logo", async (string code, HttpContext http, Accounts accounts, IDbContextFactory<SaveDbContext> saves) =>
{
    var company = code == "mine" ? await accounts.CompanyOfAsync(http.User.Account(), http.RequestAborted) : null;
    await using var db = await saves.CreateDbContextAsync(http.RequestAborted);
    var logo = await db.CompanyLogos.AsNoTracking()
        .Where(l => company != null ? l.CompanyId == company.Id : db.Companies.Any(c => c.Id == l.CompanyId && c.AirlineCode == code && c.DeletedUtc == null))
        .OrderByDescending(l => l.UploadedUtc).FirstOrDefaultAsync(http.RequestAborted);
    return logo is null ? Results.NotFound() : Results.File(logo.Bytes, logo.Bytes[0] == 0x89 ? "image/png" : "image/jpeg");
}).RequireAuthorization();

// ── Remote calls ─────────────────────────────────────────────────────────────
app.MapPost("api/v1/companies/mine/calls/{service}/{member}", async (string service, string member, HttpContext http,
    Accounts accounts, ServerAccountDirectory directory, IServiceProvider sp) =>
{
    if (!RemoteCalls.ServerMembers.TryGetValue((service, member), out var method))
        return Server.Problem(404, ErrorCodes.NotFound, $"{service}.{member} isn't served.");
    var tag = RemoteCalls.TagOf(method);
    var user = http.User;
    if (tag.Admin && !directory.IsAdmin(user.Account()) || user.Device() is not null && !tag.Device && !tag.World)
        return Server.Problem(403, ErrorCodes.Forbidden, $"{service}.{member} isn't open to this sign-in.");
    var company = await accounts.CompanyOfAsync(user.Account(), http.RequestAborted);
    if (company is null && !tag.World)
        return Server.Problem(404, ErrorCodes.NoCompany, "This account has no company yet.");

    using var body = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: http.RequestAborted);
    var arguments = body.RootElement.Clone();
    return await Server.OnceAsync(http, () => Server.CallAsync(method, arguments, company?.Id, sp, http.RequestAborted));
}).RequireAuthorization();

Devices.Map(app);
Flights.Map(app);
app.MapHub<TrackerHub>("/hubs/tracker");
app.MapHub<CompanyHub>("/hubs/company");
app.MapHub<SimHub>("/hubs/sim");

app.Run();

/// <summary>The entry point, named for the tests' in-process host.</summary>
public partial class Program;

namespace BelveRo.GameServer
{
    internal sealed record Credentials(string? Email, string? Password);
    internal sealed record RefreshBody(string? RefreshToken);
    internal sealed record ResetBody(string? Email, string? ResetCode, string? NewPassword);

    internal static class Server
    {
        /// <summary>A problem answer as the clients read it: title, detail, code, exception and blockers.</summary>
        public static IResult Problem(int status, string? code, string title, string? detail = null, string? exception = null, IEnumerable<string>? blockers = null)
            => Results.Json(new { status, title, detail, code, exception, blockers = blockers ?? [] }, statusCode: status, contentType: "application/problem+json");

        /// <summary>An airline code another company holds (its unique index broken).</summary>
        public static IResult CodeTaken() => Problem(409, ErrorCodes.CodeTaken, "That airline code is taken.");

        /// <summary>Runs work for the caller's company, under its scope; NO_COMPANY when it has none.</summary>
        public static async Task<IResult> ForCompanyAsync(HttpContext http, Func<Guid, Task<IResult>> work)
        {
            if (await http.RequestServices.GetRequiredService<Accounts>().CompanyOfAsync(http.User.Account(), http.RequestAborted) is not { } company)
                return Problem(404, ErrorCodes.NoCompany, "This account has no company yet.");
            using (CompanyScope.For(company.Id))
                return await work(company.Id);
        }

        public static async Task<CompanyResponse> CompanyAsync(IServiceProvider sp, Guid id, CancellationToken ct)
        {
            using var scope = CompanyScope.For(id);
            var company = await sp.GetRequiredService<ICompanyService>().GetAsync(ct);
            var cash = await sp.GetRequiredService<ILedgerService>().BalanceAsync(ct);
            await using var db = await sp.GetRequiredService<IDbContextFactory<SaveDbContext>>().CreateDbContextAsync(ct);
            var fleet = await db.Aircraft.CountAsync(a => a.CompanyId == id, ct);
            return new CompanyResponse(company.Id, company.Name, company.HomeBaseIcao, company.AirlineCode, company.TelephonyCallsign,
                cash, fleet, company.CreatedUtc, company.AverageReputation);
        }

        /// <summary>The first answers to writes, by account and Idempotency-Key.</summary>
        private static readonly ConcurrentDictionary<string, Task<IResult>> Answers = new();

        /// <summary>Runs a write once per Idempotency-Key: a repeat gets the first answer, or ACTION_IN_PROGRESS while it runs.</summary>
        public static async Task<IResult> OnceAsync(HttpContext http, Func<Task<IResult>> work)
        {
            if (http.Request.Headers[BelveRo.Online.CharterApi.IdempotencyHeader].ToString() is not { Length: > 0 } key)
                return await work();
            var slot = http.User.Account() + ":" + key;
            var mine = new TaskCompletionSource<IResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var held = Answers.GetOrAdd(slot, mine.Task);
            if (held != mine.Task)
                return held.IsCompleted ? await held : Problem(409, ErrorCodes.ActionInProgress, "This call is still running.");
            try
            {
                var answer = await work();
                mine.SetResult(answer);
                return answer;
            }
            catch (Exception e)
            {
                Answers.TryRemove(slot, out _);
                mine.SetException(e);
                throw;
            }
        }

        /// <summary>One remote call: its arguments read and checked, run under the company's scope, its value or its refusal.</summary>
        public static async Task<IResult> CallAsync(MethodInfo method, JsonElement body, Guid? companyId, IServiceProvider sp, CancellationToken ct)
        {
            using var scope = companyId is { } id ? CompanyScope.For(id) : null;
            try
            {
                var parameters = method.GetParameters();
                var arguments = new object?[parameters.Length];
                for (var i = 0; i < parameters.Length; i++)
                {
                    var p = parameters[i];
                    if (p.ParameterType == typeof(CancellationToken))
                        arguments[i] = ct;
                    else if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty(p.Name!, out var raw))
                    {
                        object? value;
                        try { value = raw.Deserialize(p.ParameterType, RemoteCalls.RequestJson); }
                        catch (JsonException e) { throw new ArgumentException($"{p.Name} can't be read: {e.Message}"); }
                        arguments[i] = RemoteCalls.ArgumentProblem(p, raw, value) is { } problem ? throw new ArgumentException(problem) : value;
                    }
                    else if (p.HasDefaultValue)
                        arguments[i] = p.DefaultValue ?? (p.ParameterType.IsValueType && Nullable.GetUnderlyingType(p.ParameterType) is null ? Activator.CreateInstance(p.ParameterType) : null);
                    else
                        throw new ArgumentException($"{p.Name} is missing.");
                }

                var result = await RemoteCalls.InvokeAsync(method, sp.GetRequiredService(method.DeclaringType!), arguments);
                var json = RemoteCalls.ResultType(method) is { } type ? JsonSerializer.Serialize(result, type, RemoteCalls.Json) : "null";
                return Results.Text("{\"value\":" + json + "}", "application/json");
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or KeyNotFoundException or NotSupportedException or FormatException)
            {
                return Problem(400, ErrorCodes.CallRefused, "The game refused the call.", e.Message, e.GetType().Name);
            }
            catch (DbUpdateException) when (method.Name == nameof(ICompanyService.SetAirlineCodeAsync))
            {
                // Another company's code breaks the unique index: the create route's refusal.
                return CodeTaken();
            }
        }
    }
}
