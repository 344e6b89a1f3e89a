/*
 * Records for linking a device by short code and claiming it for an access token; only the agent
 * kind is recognised.
 */
namespace BelveRo.Contracts;

public static class DeviceKinds
{
    public const string Agent = "agent";

    /// <summary>
    /// Exact, case-sensitive match, so "Agent" or null returns false.
    /// </summary>
    public static bool Known(string kind) => kind == Agent;
}

public sealed record DeviceLinkRequest(string Name, string Kind);

public sealed record DeviceLinkResponse(string Secret, string Code, string Url, DateTime ExpiresUtc, int IntervalSeconds);

public sealed record DeviceClaimRequest(string Secret);

public sealed record DeviceClaimResponse(string Token, Guid DeviceId, string Name, string Email, Guid? CompanyId);
