/*
 * Talks to the server's account endpoints, shaped as ASP.NET Core Identity's MapIdentityApi under
 * api/v1/account/: login and refresh answer bearer tokens, register, resendConfirmationEmail,
 * forgotPassword and resetPassword answer nothing but their status. A refusal arrives as problem
 * JSON (detail, or a validation problem's errors) with an optional Retry-After and becomes an
 * AccountException; a login the server answers with RequiresTwoFactor (or the TWO_FACTOR_NEEDED
 * code) becomes TwoFactorNeededException, so the sign-in can ask for the code and go again.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BelveRo.Contracts;

namespace BelveRo.Online;

/// <summary>
/// The account half of the server: signing in, renewing the sign-in, and the account's own
/// errands (creating it, confirming it, resetting its password).
/// </summary>
public sealed class AccountClient
{
    private const string Accounts = "api/v1/account/";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly TimeProvider _time;

    /// <param name="http">Aimed at the server's root, as the <see cref="CharterApi"/> beside it.</param>
    /// <param name="time">The clock the tokens' expiry is read on; null is the system clock.</param>
    public AccountClient(HttpClient http, TimeProvider? time = null)
    {
        _http = http;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Signs in. A <paramref name="code"/> of digits goes as the authenticator's code, any other as
    /// a recovery code.
    /// </summary>
    /// <exception cref="TwoFactorNeededException">The account asks for a second factor and none was given.</exception>
    public Task<AccountTokens> SignInAsync(string email, string password, string? code, CancellationToken ct = default)
    {
        code = string.IsNullOrWhiteSpace(code) ? null : code.Trim().Replace(" ", "");
        var digits = code is not null && code.All(char.IsAsciiDigit);
        return TokensAsync("login?useCookies=false&useSessionCookies=false", new
        {
            email = email.Trim(),
            password,
            twoFactorCode = digits ? code : null,
            twoFactorRecoveryCode = digits ? null : code,
        }, ct);
    }

    /// <summary>New tokens for a refresh token; a refused one is an <see cref="AccountException"/> of 401.</summary>
    public Task<AccountTokens> RefreshAsync(string refreshToken, CancellationToken ct = default)
        => TokensAsync("refresh", new { refreshToken }, ct);

    /// <summary>Creates the account; the server mails its confirmation.</summary>
    public Task RegisterAsync(string email, string password, CancellationToken ct = default)
        => PostAsync("register", new { email = email.Trim(), password }, ct);

    /// <summary>Mails the account's confirmation again.</summary>
    public Task ResendConfirmationAsync(string email, CancellationToken ct = default)
        => PostAsync("resendConfirmationEmail", new { email = email.Trim() }, ct);

    /// <summary>Mails a reset code for the account's password.</summary>
    public Task ForgotPasswordAsync(string email, CancellationToken ct = default)
        => PostAsync("forgotPassword", new { email = email.Trim() }, ct);

    /// <summary>Sets a new password with the code <see cref="ForgotPasswordAsync"/> mailed.</summary>
    public Task ResetPasswordAsync(string email, string code, string newPassword, CancellationToken ct = default)
        => PostAsync("resetPassword", new { email = email.Trim(), resetCode = code.Trim(), newPassword }, ct);

    private async Task<AccountTokens> TokensAsync(string path, object body, CancellationToken ct)
    {
        // The clock is read before asking, so the expiry never comes out later than the server meant.
        var asked = _time.GetUtcNow().UtcDateTime;
        using var response = await SendAsync(path, body, ct).ConfigureAwait(false);
        var answer = await response.Content.ReadFromJsonAsync<TokenAnswer>(Json, ct).ConfigureAwait(false);
        if (answer is not { AccessToken: { Length: > 0 } access, RefreshToken: { Length: > 0 } refresh })
            throw new AccountException(response.StatusCode, "The server sent no tokens.");
        return new AccountTokens(access, refresh, asked.AddSeconds(answer.ExpiresIn));
    }

    private async Task PostAsync(string path, object body, CancellationToken ct)
    {
        using var ignored = await SendAsync(path, body, ct).ConfigureAwait(false);
    }

    /// <summary>Posts <paramref name="body"/> as JSON; a status other than success throws.</summary>
    private async Task<HttpResponseMessage> SendAsync(string path, object body, CancellationToken ct)
    {
        var response = await _http.PostAsJsonAsync(Accounts + path, body, Json, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return response;

        using (response)
        {
            string? detail = null, code = null;
            try
            {
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    detail = Text(root, "detail");
                    code = Text(root, "code");
                    // A validation problem names what is wrong in errors: each field's messages, joined.
                    if (detail is null && root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Object)
                        detail = string.Join(" ", errors.EnumerateObject()
                            .SelectMany(e => e.Value.ValueKind == JsonValueKind.Array ? e.Value.EnumerateArray() : Enumerable.Empty<JsonElement>())
                            .Where(e => e.ValueKind == JsonValueKind.String)
                            .Select(e => e.GetString())) is { Length: > 0 } said ? said : null;
                    detail ??= Text(root, "title");
                }
            }
            // An empty or non-JSON body says no more than the status.
            catch (JsonException)
            {
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized && (detail == "RequiresTwoFactor" || code == ErrorCodes.TwoFactorNeeded))
                throw new TwoFactorNeededException();

            var after = response.Headers.RetryAfter;
            throw new AccountException(response.StatusCode, detail,
                after?.Delta ?? (after?.Date is { } at && response.Headers.Date is { } said2 ? at - said2 : null));
        }

        static string? Text(JsonElement root, string name)
            => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>The bearer tokens an Identity login or refresh answers with.</summary>
    private sealed record TokenAnswer(string? TokenType, string? AccessToken, long ExpiresIn, string? RefreshToken);
}

/// <summary>A signed-in session's tokens: the bearer access token, the token that renews it, and when the access token lapses.</summary>
public sealed record AccountTokens(string AccessToken, string RefreshToken, DateTime ExpiresUtc);

/// <summary>The account service refused a request: its status, what it said, and how long it asked to wait.</summary>
public sealed class AccountException(HttpStatusCode status, string? detail, TimeSpan? retryAfter = null)
    : Exception(detail is null ? $"{(int)status}: the account service refused the request." : $"{(int)status}: {detail}")
{
    /// <summary>The HTTP status the service returned.</summary>
    public HttpStatusCode Status { get; } = status;

    /// <summary>What the service said (its detail, its validation errors or its title); null when it said nothing.</summary>
    public string? Detail { get; } = detail;

    /// <summary>How long the service asked to wait before trying again; null when it did not say.</summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;
}

/// <summary>The account asks for a second factor: the sign-in goes again with the code.</summary>
public sealed class TwoFactorNeededException()
    : Exception("Enter the code your authenticator app shows, or one of your recovery codes.");

/// <summary>The session's access token lapsed and could not be renewed for now; the cause is the inner exception.</summary>
public sealed class SessionRenewalException(Exception inner)
    : Exception("The sign-in couldn't be renewed: " + inner.Message, inner);
