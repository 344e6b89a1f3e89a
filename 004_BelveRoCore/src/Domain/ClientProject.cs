/*
 * Describes one client's project: where and when it runs, which days a trip may land on, and its
 * status. It also links to the firm, the serving contract and the company that was first told of
 * it.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// A client's named project — a team that travels as a group, an event, a charity's
/// fund-raising. One for the whole project, none for a one-off (<c>docs/clients.md</c>).
/// </summary>
public sealed class ClientProject : Entity
{
    public Guid ClientId { get; set; }
    public Guid? FirmId { get; set; }
    /// <summary>The longest a title may be.</summary>
    public const int TitleMax = 200;

    string _title = "";
    public string Title
    {
        get => _title;
        // Every assignment goes through TextFit.Cut with TitleMax, so the stored title is that
        // call's result rather than the raw input. The field starts as an empty string, not null.
        set => _title = TextFit.Cut(value, TitleMax);
    }
    /// <summary>
    /// The work's kind — football, basketball, soccer, insurance, education, utilities,
    /// government, fundraising.
    /// </summary>
    public string Kind { get; set; } = "";
    public string PlaceIcao { get; set; } = "";
    public string PlaceName { get; set; } = "";
    /// <summary>
    /// StartUtc is the day the Dates bit set counts from; as an int, that set has room for 32 days.
    /// </summary>
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    /// <summary>
    /// The days in the work that a trip can land on — a bit set over the days from StartUtc.
    /// </summary>
    public int Dates { get; set; }
    public ProjectStatus Status { get; set; }
    public Guid? ContractId { get; set; }
    /// <summary>The company that was told when it opened.</summary>
    public Guid? ToldCompanyId { get; set; }
    public DateTime? EndedUtc { get; set; }
}
