
namespace BelveRo.Core.Clients;

/// <summary>An airport late report, read back for the boards.</summary>
public sealed record LateNoticeView(Guid Id, int Stop, string ToIcao, DateTime SentUtc, DateTime AnnouncedUtc,
    string ToName, string Remedy, decimal RemedyUsd, double SharePercent, string LeadName, string Reply,
    string Result, string Line, bool CanUpdate, string? MoveAnswer = null);

/// <summary>The outcome of acting on a late notice, with the card it touched.</summary>
public sealed record LateNoticeResult(bool Ok, string Message, LateCard? Card);

/// <summary>
/// A flight runs late for a client at a stop. <see cref="DefaultUtc"/> is the time that applies
/// when nobody decides otherwise.
/// </summary>
public sealed record LateAlert(Guid TripId, int Stop, string ToIcao, int MinutesLate, bool Told,
    string ClientName, DateTime DefaultUtc = default, string Cause = "", string LeadName = "",
    bool Crew = false, bool Prompt = false);
