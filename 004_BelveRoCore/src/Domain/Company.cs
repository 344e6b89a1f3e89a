/*
 * Holds the player's charter company: identity, home base, fleet, reputation, logo and look
 * settings, and the clocks of the finance and reputation checks. Reputation lives in four separate
 * columns, one per client group. Reputation reads those columns and SetReputation writes them,
 * each through a switch on ClientGroup, and any group other than Corporate, Sports or Medical maps
 * to the VIP column in both. AverageReputation weighs the four equally, so 80, 60, 40 and 20 give
 * 200 / 4 = 50. The many nullable fields start null on a fresh instance, which their own notes
 * read as not yet set rather than zero.
 */
namespace BelveRo.Core.Domain;

/// <summary>The player's charter company.</summary>
public sealed class Company : Entity
{
    /// <summary>
    /// Marked required, so any object initializer that builds a Company must set Name and
    /// HomeBaseIcao, or the code does not compile.
    /// </summary>
    public required string Name { get; set; }
    public required string HomeBaseIcao { get; set; }

    /// <summary>
    /// Starts as an empty list, so a new company can take aircraft straight away without first
    /// creating the collection.
    /// </summary>
    public List<Aircraft> Fleet { get; set; } = new();

    /// <summary>Reputation per client group, as a continuous 0..100 value.</summary>
    public double ReputationCorporate { get; set; } = 50;
    /// <summary>
    /// Every group starts at 50, the middle of the 0..100 scale, so a new company is neither
    /// favoured nor shunned by any group. The properties themselves apply no clamp to what is
    /// written.
    /// </summary>
    public double ReputationSports { get; set; } = 50;
    public double ReputationMedical { get; set; } = 50;
    public double ReputationVip { get; set; } = 50;

    /// <summary>The player's reputation as a pilot, 0..100.</summary>
    public double PilotReputation { get; set; } = 50;

    /// <summary>
    /// The three-letter airline designator — the callsign that belongs to the company
    /// (<c>docs/flying.md</c> → "Aircraft"). Null on older saves.
    /// </summary>
    public string? AirlineCode { get; set; }

    /// <summary>
    /// The spoken telephony callsign, adopted verbatim. Optional; a company that never
    /// chose one keeps its proper name.
    /// </summary>
    public string? TelephonyCallsign { get; set; }

    /// <summary>
    /// The logo mark. Null on saves before company logos.
    /// </summary>
    public string? LogoMark { get; set; }

    /// <summary>
    /// The initials the logo is set with (<c>docs/logos.md</c> → "What the logo is").
    /// </summary>
    public string? LogoInitials { get; set; }

    /// <summary>
    /// The logo's primary colour, a hex colour ("#0E3B2E"); null keeps the default colour
    /// (<c>docs/logos.md</c> → "What the logo is").
    /// </summary>
    public string? LookPrimary { get; set; }

    /// <summary>The logo's secondary colour, a hex colour, or null.</summary>
    public string? LookSecondary { get; set; }

    /// <summary>
    /// The saved font face of the logo (<c>docs/logos.md</c> → "What the logo is"); null
    /// reads as the default face, so an older save renders unchanged.
    /// </summary>
    public string? LogoFont { get; set; }

    /// <summary>
    /// The UTC day the look was most recently changed on; a change on a new day resets the
    /// count before it adds (<c>docs/logos.md</c> → "What the logo is"). Null on a fresh look.
    /// </summary>
    public DateTime? LookChangedDayUtc { get; set; }

    /// <summary>
    /// The changes made on <see cref="LookChangedDayUtc"/>.
    /// </summary>
    public int LookChanges { get; set; }

    /// <summary>
    /// The content hash of the custom logo image in force; null keeps the derived mark.
    /// </summary>
    public string? LogoImageHash { get; set; }

    /// <summary>
    /// The UTC time the logo is blocked until after a blocked upload
    /// (<c>docs/logos.md</c> → "What the logo is").
    /// </summary>
    public DateTime? LogoBlockedUntilUtc { get; set; }

    /// <summary>The sandbox checkbox — an unscored save (<c>docs/save.md</c>).</summary>
    public bool IsSandbox { get; set; }

    /// <summary>Where the pilot is on the active career (<c>docs/save.md</c>).</summary>
    public string? PilotLocationIcao { get; set; }
    /// <summary>
    /// The arrival time that goes with PilotLocationIcao; nullable, so a pilot with no pending
    /// arrival carries none.
    /// </summary>
    public DateTime? PilotArrivesUtc { get; set; }

    /// <summary>
    /// The UTC minute the cashflow check last ran. Null on a fresh company
    /// (<c>docs/runway.md</c>).
    /// </summary>
    public DateTime? FinanceCheckedUtc { get; set; }

    /// <summary>
    /// Overdraft interest accrued but not yet paid (<c>docs/runway.md</c>).
    /// </summary>
    public decimal OverdraftInterestAccrued { get; set; }

    /// <summary>
    /// The UTC time a loan fell into arrears while the balance was negative
    /// (<c>docs/runway.md</c> → "Loans"). Null on a positive balance or no arrears.
    /// </summary>
    public DateTime? LoanDefaultUtc { get; set; }

    /// <summary>
    /// The aircraft the operator last picked for this company
    /// (<c>docs/client-sources.md</c> → "The rates").
    /// </summary>
    public Guid? ActiveAircraftId { get; set; }

    /// <summary>
    /// The UTC time this company's reputation last drifted (<c>docs/fleet.md</c> →
    /// "Reputation"); null on a company where it has not drifted yet.
    /// </summary>
    public DateTime? ReputationDriftedUtc { get; set; }

    /// <summary>
    /// The operator's rankings-window toggle for this company (<c>docs/rankings.md</c>).
    /// </summary>
    public bool RankingsHidden { get; set; }

    /// <summary>
    /// The company's SimBrief user identity — a numeric user ID or username, not
    /// account credentials (<c>docs/simbrief-plan.md</c> → "The handoff").
    /// </summary>
    public string? SimBriefIdentity { get; set; }

    /// <summary>Reputation for the given client group, from its own column.</summary>
    public double Reputation(ClientGroup g) => g switch
    {
        ClientGroup.Corporate => ReputationCorporate,
        ClientGroup.Sports => ReputationSports,
        ClientGroup.Medical => ReputationMedical,
        _ => ReputationVip,
    };

    /// <summary>Writes one client group's reputation column.</summary>
    public void SetReputation(ClientGroup g, double value)
    {
        // Mirrors Reputation group for group, so a value written for a group reads back from the
        // same column. The two switches have to stay in step whenever the groups change.
        switch (g)
        {
            case ClientGroup.Corporate: ReputationCorporate = value; break;
            case ClientGroup.Sports: ReputationSports = value; break;
            case ClientGroup.Medical: ReputationMedical = value; break;
            // The default arm catches VIP and any other group value, so writing for an unlisted
            // group overwrites ReputationVip.
            default: ReputationVip = value; break;
        }
    }

    /// <summary>
    /// The plain four-group average (25% each).
    /// </summary>
    public double AverageReputation =>
        (ReputationCorporate + ReputationSports + ReputationMedical + ReputationVip) / 4.0;
}
