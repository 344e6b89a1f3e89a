/*
 * Works out where a job came from, using markers on a Trip rather than a stored field, and gives
 * each source a display label. Of checks the markers in a fixed order of precedence. Label maps
 * each source to its screen name.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Market;

/// <summary>A job's origin, derived rather than stored.</summary>
public static class JobSources
{
    public const string Board     = "board";
    public const string Direct    = "direct";
    public const string Referral  = "referral";
    public const string Call      = "call";
    public const string Agenda    = "agenda";
    public const string Contract  = "contract";
    public const string Tender    = "tender";
    public const string Undercut  = "undercut";
    public const string Return    = "return";
    public const string Overflow  = "overflow";

    /// <summary>
    /// Lists every source constant exactly once.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Board, Direct, Referral, Call, Agenda, Contract, Tender, Undercut, Overflow,
                                                        Return];

    /// <summary>A job's source: the first of its markers that is set, in order of precedence.</summary>
    public static string Of(Trip t)
    {
        // The order of these checks decides a job with several markers. For example, a trip with
        // both a ContractId and a referrer counts as Contract, and a won undercut outranks
        // everything else.
        if (t.WonFromName is not null) return Undercut;
        if (t.PassedOnById is not null) return Overflow;
        if (t.ContractId is not null) return Contract;
        if (t.TenderKind is not TenderKind.None) return Tender;
        if (t.AgendaEntryId is not null) return Agenda;
        if (IsCall(t)) return Call;
        if (t.ReferredByName is not null) return Referral;
        if (t.ReturnOfTripId is not null) return Return;
        // Jobs with no marker count as Direct when they were aimed at the player or at a company.
        // Otherwise they count as Board.
        return t.DirectToPlayer || t.OfferedToCompanyId is not null ? Direct : Board;
    }

    /// <summary>A job that came from a call: one with a call reason, caused by the weather or by
    /// the client's team reaching a final.</summary>
    private static bool IsCall(Trip t) => t.FirstCallReason is not null
        && (t.WeatherCause is not null || t.FirstCallReason == "Their team is in the final");

    /// <summary>
    /// A source string that is not known is shown unchanged.
    /// </summary>
    public static string Label(string source) => source switch
    {
        Board    => "The board",
        Direct   => "Direct offers",
        Referral => "Referrals",
        Call     => "Calls",
        Agenda   => "Clients' calendars",
        Contract => "Contracts",
        Tender   => "Tenders",
        Undercut => "Undercut wins",
        Overflow => "Passed on by operators",
        Return   => "Ways home",
        _        => source
    };
}
