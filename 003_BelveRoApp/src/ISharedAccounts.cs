/*
 * Describes an account on a shared server: signing in with or without remembering, creating the
 * account, resending its confirmation, and resetting a password in two steps. Problem turns any
 * exception into one sentence to show. The sign-in overload that takes a code has a default body:
 * with a null code it forwards to the plain sign-in, and with a code it throws
 * NotSupportedException, so only implementations that override it accept second-factor codes.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace BelveRo.App;

/// <summary>
/// An account on a <b>Charter Cloud</b> server: signing in and keeping the sign-in.
/// </summary>
public interface ISharedAccounts
{
    string ServerName { get; }

    string? LastEmail { get; }

    Task SignInAsync(string email, string password, bool remember, CancellationToken ct = default);

    /// <summary>
    /// The sign-in with a second-factor code. Without a code it is the plain sign-in; an account
    /// that takes no code refuses one.
    /// </summary>
    Task SignInAsync(string email, string password, bool remember, string? code, CancellationToken ct = default)
        => code is null
            ? SignInAsync(email, password, remember, ct)
            : throw new NotSupportedException("This sign-in takes no code.");

    /// <summary>Creates the account.</summary>
    Task RegisterAsync(string email, string password, CancellationToken ct = default);

    /// <summary>Sends the confirmation mail again.</summary>
    Task ResendConfirmationAsync(string email, CancellationToken ct = default);

    /// <summary>Starts a password reset, which <see cref="ResetPasswordAsync"/> finishes.</summary>
    Task ForgotPasswordAsync(string email, CancellationToken ct = default);

    /// <summary>
    /// This finishes the reset that ForgotPasswordAsync started; it takes that reset's code
    /// together with the new password.
    /// </summary>
    Task ResetPasswordAsync(string email, string code, string newPassword, CancellationToken ct = default);

    /// <summary>
    /// The one sentence to show for <paramref name="ex"/>.
    /// </summary>
    string Problem(Exception ex);
}
