/*
 * Two private records hold firm status fields and gesture entries for ClientService.
 */
namespace BelveRo.Data;

public sealed partial class ClientService : IClientService
{
    private sealed record FirmLifeBits(
        string Health,
        DateTime? HealthSinceUtc,
        Guid? GroupId,
        string GroupName,
        string Talks,
        DateTime? ClosedUtc);

    /// <summary>
    /// Records compare by value, so equal Key, Kind and What mean equal entries.
    /// </summary>
    private sealed record GestureData(string Key, string Kind, string What);
}
