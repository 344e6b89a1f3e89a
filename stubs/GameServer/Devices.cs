/*
 * Stands in for the game server's device linking: an agent asks for a link and shows its code, a
 * signed-in pilot approves the code (in the desktop program, or on this stand-in's page at the
 * link's Url), and the agent claims its device token, which then signs its calls and hubs in. The
 * list and unlink routes serve the pilot's devices.
 */
using System.Net;
using BelveRo.Contracts;
using BelveRo.Data;

namespace BelveRo.GameServer;

internal static class Devices
{
    private const int IntervalSeconds = 3;

    public static void Map(WebApplication app)
    {
        app.MapPost("api/v1/devices/link", (DeviceLinkRequest body, HttpContext http, Accounts accounts) =>
        {
            var link = accounts.Ask(body.Name, body.Kind);
            var url = $"{http.Request.Scheme}://{http.Request.Host}/link?code={link.Code}";
            return Results.Json(new DeviceLinkResponse(link.Secret, link.Code, url, link.ExpiresUtc, IntervalSeconds));
        });

        app.MapPost("api/v1/devices/link/claim", async (DeviceClaimRequest body, HttpContext http, Accounts accounts, TimeProvider time) =>
        {
            var link = accounts.Links.Values.FirstOrDefault(l => l.Secret == body.Secret);
            if (link is null || link.ExpiresUtc < time.GetUtcNow().UtcDateTime)
                return Server.Problem(410, ErrorCodes.LinkGone, "The code ended. Ask for a new one.");
            if (accounts.Claim(link, http.Request.Headers.UserAgent.ToString()) is not { } claimed)
                return Results.StatusCode(202);
            var company = await accounts.CompanyOfAsync(claimed.Device.AccountId, http.RequestAborted);
            return Results.Json(new DeviceClaimResponse(claimed.Token, claimed.Device.Id, claimed.Device.Name,
                accounts.Find(claimed.Device.AccountId)!.Email, company?.Id));
        });

        app.MapGet("api/v1/devices/link/{code}", (string code, HttpContext http, Accounts accounts, TimeProvider time) =>
            Pending(accounts, code, time) is { } link ? Results.Json(Terms(link, http)) : Gone())
            .RequireAuthorization();

        app.MapPost("api/v1/devices/link/{code}/approve", (string code, DeviceApproveRequest body, HttpContext http, Accounts accounts, TimeProvider time) =>
        {
            if (http.User.Device() is not null)
                return Server.Problem(403, ErrorCodes.Forbidden, "A linked device can't link another.");
            if (Pending(accounts, code, time) is not { } link || body.Terms != link.Terms)
                return Gone();
            return Approve(accounts, link, http.User.Account()) ?? Results.Json(Terms(link, http));
        }).RequireAuthorization();

        app.MapGet("api/v1/devices", (HttpContext http, Accounts accounts) =>
            Results.Json(new DevicesResponse(
                [.. accounts.Devices(http.User.Account()).Select(d => new DeviceView(d.Id, d.Name, d.Kind, d.LinkedUtc, d.LastSeenUtc, d.Version, d.Id == http.User.Device()))],
                Accounts.MaxDevices)))
            .RequireAuthorization();

        app.MapDelete("api/v1/devices/{id:guid}", (Guid id, HttpContext http, Accounts accounts) =>
            accounts.Unlink(http.User.Account(), id) ? Results.NoContent() : Results.NotFound())
            .RequireAuthorization();

        // The page at the link's Url: the pilot signs in and approves the code.
        app.MapGet("link", (string? code) => Page(code, null));
        app.MapPost("link", async (HttpContext http, Accounts accounts, TimeProvider time) =>
        {
            var form = await http.Request.ReadFormAsync(http.RequestAborted);
            string code = form["code"].ToString().Trim().ToUpperInvariant(), email = form["email"].ToString();
            if (accounts.Verify(email, form["password"].ToString()) is not { } account)
                return Page(code, "The e-mail or the password is wrong.");
            if (Pending(accounts, code, time) is not { } link)
                return Page(code, "The code ended. Ask for a new one on the device.");
            return Approve(accounts, link, account.Id) is null
                ? Page(null, $"\"{link.Name}\" is linked: it carries on by itself.")
                : Page(code, $"You have {Accounts.MaxDevices} devices linked: unlink one first.");
        });
    }

    private static DeviceLink? Pending(Accounts accounts, string code, TimeProvider time)
        => accounts.Links.TryGetValue(code.Trim().ToUpperInvariant(), out var link) && link.ExpiresUtc >= time.GetUtcNow().UtcDateTime ? link : null;

    private static IResult Gone() => Server.Problem(410, ErrorCodes.LinkGone, "The code is unknown or ended.");

    private static DeviceLinkTerms Terms(DeviceLink link, HttpContext http)
        => new(link.Code, link.Name, link.Kind, link.AskedUtc, link.ExpiresUtc, link.Terms, http.Connection.RemoteIpAddress is { } ip && IPAddress.IsLoopback(ip));

    /// <summary>Approves the link for the account; a problem when it has all the devices it may.</summary>
    private static IResult? Approve(Accounts accounts, DeviceLink link, Guid account)
    {
        if (accounts.Devices(account).Count >= Accounts.MaxDevices)
            return Server.Problem(409, ErrorCodes.TooManyDevices, "Unlink a device first.");
        link.ApprovedBy = account;
        return null;
    }

    private static IResult Page(string? code, string? said) => Results.Content($"""
        <!doctype html><html><head><meta charset="utf-8"><title>Link a device</title></head>
        <body style="font-family:sans-serif;max-width:28em;margin:3em auto">
        <h1>Link a device</h1>
        {(said is null ? "" : $"<p><b>{WebUtility.HtmlEncode(said)}</b></p>")}
        {(code is null && said is not null ? "" : $"""
        <form method="post">
        <p><label>Code <input name="code" value="{WebUtility.HtmlEncode(code)}"></label></p>
        <p><label>E-mail <input name="email" type="email"></label></p>
        <p><label>Password <input name="password" type="password"></label></p>
        <p><button>Approve</button></p>
        </form>
        """)}
        </body></html>
        """, "text/html");
}
