/*
 * Classifies an exception from this library, HttpClient or the platform as a FailureKind, and
 * answers the retry, reachability and outcome questions from that one classification. Of peels
 * wrapper exceptions recursively down to their cause and sends every HTTP status through OfStatus,
 * so Unreachable, Transient and OutcomeUnknown agree with it by construction. OutcomeUnknown
 * treats every timeout as possibly applied. It treats an unreachable failure the same way, unless
 * it is a connection that never opened or one of this library's own exceptions other than a
 * gateway timeout.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace BelveRo.Online;

/// <summary>
/// The classification of an online failure: one vocabulary for everything this library throws, so
/// callers decide their words (<see cref="FailureKind" />) the same way and the question of
/// whether a failed command reached the server is answered once (<see cref="OutcomeUnknown" />).
/// </summary>
public static class Failure
{
    /// <summary>The plight behind an exception, however the platform spelled it.</summary>
    public static FailureKind Of(Exception ex, CancellationToken ct = default)
    {
        // Case order matters: guarded cases come before the unguarded ones of the same type, so a
        // status or a caller's cancellation is seen first.
        switch (ex)
        {
            // Tried first, so a cancellation the caller asked for reads as Cancelled even when a
            // timeout or wrapper lies beneath it.
            case OperationCanceledException when ct.IsCancellationRequested:
                return FailureKind.Cancelled;
            case ServerUnreachableException:
                return FailureKind.Unreachable;
            // With an inner exception present, the cause is classified instead of the wrapper.
            case SessionRenewalException re when re.InnerException is not null:
                return Of(re.InnerException, ct);
            case ChangeOutcomeUnknownException outcome when outcome.InnerException is not null:
                // the plight behind the outcome, not the word for it: a timed-out change reads as
                // one, so a caller that tells outcomes apart can see why it is unknown
                return Of(outcome.InnerException, ct);
            case CharterApiException api:
                // OfStatus maps 502, 503 and 504 to Unreachable, any other 5xx to Busy, 429 to
                // Busy, any other 4xx to Refused and anything below 400 to Other, so a 404 is
                // Refused and a 500 is Busy.
                return OfStatus(api.Status);
            case AccountException account:
                return OfStatus(account.Status);
            case HttpRequestException http when http.StatusCode is { } status:
                return OfStatus(status);
            case HttpRequestException:
                // no status on the channel: the connection itself failed (the name, the socket)
                return FailureKind.Unreachable;
            case TimeoutException:
            // HttpClient reports its own timeout as a cancellation wrapping a TimeoutException,
            // which lands here.
            case OperationCanceledException { InnerException: TimeoutException }:
                return FailureKind.TimedOut;
            case OperationCanceledException:
                // Reached only when the passed token was not cancelled: a cancellable token means
                // the cancellation came from elsewhere and is read as a timeout, while the default
                // token, which cannot be cancelled, gives Cancelled.
                return ct.CanBeCanceled ? FailureKind.TimedOut : FailureKind.Cancelled;
            case System.Net.Sockets.SocketException:
            case IOException:
                return FailureKind.Unreachable;
            // An AggregateException with exactly one inner exception, as waiting on a faulted task
            // gives, is classified by that inner; with several, it falls to Other.
            case AggregateException { InnerExceptions: { Count: 1 } single }:
                return Of(single[0], ct);
            default:
                return FailureKind.Other;
        }
    }

    /// <summary>The plight behind a status this server answers with.</summary>
    public static FailureKind OfStatus(HttpStatusCode status) => status switch
    {
        >= HttpStatusCode.InternalServerError and
           (HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout) =>
            FailureKind.Unreachable,
        >= HttpStatusCode.InternalServerError => FailureKind.Busy,
        >= HttpStatusCode.BadRequest when status == HttpStatusCode.TooManyRequests => FailureKind.Busy,
        >= HttpStatusCode.BadRequest => FailureKind.Refused,
        _ => FailureKind.Other,
    };

    /// <summary>Whether a failed command may have been applied even though the caller heard a
    /// failure.</summary>
    /// <remarks>
    /// A timed-out command may have been applied. Among unreachable failures, a connection that
    /// never opened (the name, the connection, the secure channel, the proxy tunnel) and a
    /// failure raised by this library's own calls mean the command did not apply, except a
    /// GATEWAY TIMEOUT, where the gateway gave up waiting on a command that may have landed; any
    /// other unreachable failure may have cut off a reply. Every other plight is an answer that
    /// came back, so the outcome is known.
    /// </remarks>
    public static bool OutcomeUnknown(Exception ex, CancellationToken ct = default) => Of(ex, ct) switch
    {
        FailureKind.Unreachable => ex switch
        {
            HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or
                HttpRequestError.NameResolutionError or HttpRequestError.SecureConnectionError or
                HttpRequestError.ProxyTunnelError } => false,
            CharterApiException { Status: HttpStatusCode.GatewayTimeout } => true,
            CharterApiException or ServerUnreachableException or AccountException
                or SessionRenewalException => false,
            _ => true,
        },
        FailureKind.TimedOut => true,
        _ => false,
    };

    /// <summary>Whether this failure means the server could not be reached: the only plight that
    /// resolves by checking the connection, so the only one that changes what is offered.</summary>
    public static bool Unreachable(Exception ex, CancellationToken ct = default) =>
        Of(ex, ct) == FailureKind.Unreachable;

    /// <summary>Whether this failure is worth trying again - a passing trouble (the connection, a
    /// timeout, a busy answer) rather than an answer that will not change.</summary>
    public static bool Transient(Exception ex, CancellationToken ct = default) => Of(ex, ct) switch
    {
        FailureKind.Unreachable or FailureKind.TimedOut or FailureKind.Busy => true,
        _ => false,
    };

    /// <summary>Whether a status is worth trying again - an unreachable or busy answer is a passing
    /// trouble, where a refusal or a missing thing stays missing.</summary>
    public static bool Transient(HttpStatusCode status) =>
        OfStatus(status) is FailureKind.Unreachable or FailureKind.Busy;
}
