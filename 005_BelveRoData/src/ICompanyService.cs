/*
 * Declares the company's identity: the whole Company record, plus its look, airline code and call
 * sign, each read and set through its own pair of members. The setters return a nullable string
 * rather than throwing a typed result back. AirlineCodeChanged is marked Local and carries a
 * string, so listeners in this process subscribe to it directly rather than polling
 * GetAirlineCodeAsync.
 */
using BelveRo.Core.Companies;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Reads and writes this company's own identity: its look, its airline code and its call sign.
/// </summary>
public interface ICompanyService
{
    /// <summary>Raised when the airline code changes.</summary>
    [Online(OnlineRun.Local, null)]
    event Action<string>? AirlineCodeChanged;

    /// <summary>
    /// Returns the whole Company, whereas the other reads each return one part of its identity.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<Company> GetAsync(CancellationToken ct = default);

    /// <summary>The airline's current code.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<string> GetAirlineCodeAsync(CancellationToken ct = default);

    /// <summary>This company's own colours and mark.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<CompanyLook> GetLookAsync(CancellationToken ct = default);

    /// <summary>Saves this company's colours and mark.</summary>
    [Online(OnlineRun.Server, null)]
    Task<string?> SetLookAsync(CompanyLook look, CancellationToken ct = default);

    /// <summary>Sets the airline code flights file under.</summary>
    [Online(OnlineRun.Server, null)]
    Task<string?> SetAirlineCodeAsync(string code, CancellationToken ct = default);

    /// <summary>The call sign radio calls open under.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<string> GetTelephonyCallsignAsync(CancellationToken ct = default);

    /// <summary>Sets the call sign.</summary>
    [Online(OnlineRun.Server, null)]
    Task<string?> SetTelephonyCallsignAsync(string callsign, CancellationToken ct = default);
}
