/*
 * Settings for the clients map: an on switch, off by default, and a day window.
 */
namespace BelveRo.Core.Clients;

public sealed class ClientsMapOptions
{
    public const string SectionName = "ClientsMap";

    public bool Enabled { get; set; }

    public int EventWithinDays { get; set; } = 7;
}
