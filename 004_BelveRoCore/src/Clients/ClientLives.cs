/*
 * Holds client follow-up settings: one switch for the whole area, plus a nested options object per
 * feature, each created up front so none is null.
 */
namespace BelveRo.Core.Clients;

/// <summary>Requests, referrals and notes: everything a client gives back when it is served.</summary>
public sealed class ClientLifeOptions
{
    public const string SectionName = "ClientLife";

    public bool Enabled { get; set; }
    public ClientNoteOptions Notes { get; set; } = new();
    public ReferralOptions Referrals { get; set; } = new();
    public CallOptions Calls { get; set; } = new();
    public FinalCallOptions FinalCalls { get; set; } = new();
    public AmendsOptions Amends { get; set; } = new();
    public CalendarOptions Calendar { get; set; } = new();
    public WordOfMouthOptions WordOfMouth { get; set; } = new();
}

/// <summary>
/// Final calls are off by default. The numbers below apply whenever configuration leaves them
/// unset, and ChanceByStrength starts empty.
/// </summary>
public sealed class FinalCallOptions
{
    public bool Enabled { get; set; }

    public double MinLoyalty { get; set; } = 40;

    public Dictionary<string, double> ChanceByStrength { get; set; } = new();

    public double PayoutPercent { get; set; } = 125;

    public double FirstHours { get; set; } = 12;

    public int MaxPerFinal { get; set; } = 20;

    public double SeriesDays { get; set; } = 14;
}
