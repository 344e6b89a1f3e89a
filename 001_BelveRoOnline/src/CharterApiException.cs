/*
 * An exception carrying a rejected request's status and response fields, which System.Text.Json
 * can build from the service's error body. Its message joins the code, or the numeric status when
 * no code is given, with the detail, or the title when the detail is null.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace BelveRo.Online;

/// <summary>
/// A request the service rejected, carrying the fields of its response.
/// </summary>
public sealed class CharterApiException : Exception
{
    /// <summary>
    /// The HTTP status the service returned.
    /// </summary>
    public HttpStatusCode Status { get; }

    /// <summary>
    /// How long the service asked to wait before retrying; null when it did not say.
    /// </summary>
    public TimeSpan? RetryAfter { get; init; }

    /// <summary>
    /// The service's machine-readable code.
    /// </summary>
    public string? Code { get; }

    /// <summary>
    /// The message uses Detail, falling back to Title when Detail is null.
    /// </summary>
    public string? Title { get; }
    public string? Detail { get; }

    /// <summary>
    /// The safety report's blocking findings. Set on 422 `safety_blocked` only.
    /// </summary>
    public IReadOnlyList<string>? Blockers { get; }

    /// <summary>
    /// The fault the service logged, when it reported one; null elsewhere.
    /// </summary>
    public string? Exception { get; }

    /// <summary>
    /// Whether retrying might succeed, as judged by the returned status.
    /// </summary>
    public bool Transient => Failure.Transient(Status);

    /// <summary>
    /// System.Text.Json binds these parameters to the matching properties by name. RetryAfter is
    /// not among them and is set through its init accessor. For example, status 404 with no code,
    /// no detail and title "Not Found" gives the message "404: Not Found".
    /// </summary>
    [JsonConstructor]
    public CharterApiException(
        HttpStatusCode status, string? code, string? title, string? detail,
        IReadOnlyList<string>? blockers, string? exception)
        : base($"{code ?? $"{(int)status}"}: {detail ?? title}")
    {
        Status = status;
        Code = code;
        Title = title;
        Detail = detail;
        Blockers = blockers;
        Exception = exception;
    }
}
