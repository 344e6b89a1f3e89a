/*
 * Declares the kinds of request failure and the contract for keeping a saved login as an email
 * plus a refresh token.
 */
namespace BelveRo.Online;

/// <summary>
/// The kind of a failed request.
/// </summary>
public enum FailureKind
{
    /// <summary>
    /// Other comes first, so it is the value of a FailureKind that was never assigned.
    /// </summary>
    Other, Cancelled, Unreachable, TimedOut,
    /// <summary>Too many attempts within a server-named window.</summary>
    Busy,
    /// <summary>The server refuses this account outright: no retry.</summary>
    Refused,
}

/// <summary>
/// Account tokens' home: the saved login, email plus refresh token. Where it is kept is the
/// implementation's business.
/// </summary>
public interface ITokenStore
{
    /// <summary>The saved login, or null (none saved, or the store could not be read).</summary>
    (string Email, string RefreshToken)? Load();

    /// <summary>Saves a login (creating what is missing).</summary>
    void Save(string email, string refreshToken);
}
