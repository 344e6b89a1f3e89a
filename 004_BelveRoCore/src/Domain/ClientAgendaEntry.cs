/*
 * Holds what a client has on their agenda and the traffic between a company and its clients: each
 * dated entry a client may travel for, each contact the company makes and the reply it gets, and
 * each complaint with the answer the company gave.
 */
namespace BelveRo.Core.Domain;

/// <summary>One dated entry of a client's agenda: a game, event, season move or business date.</summary>
public sealed class ClientAgendaEntry : Entity
{
    public Guid ClientId { get; set; }
    public string RegionId { get; set; } = "";
    public string Key { get; set; } = "";
    public AgendaKind Kind { get; set; }
    public AgendaStatus Status { get; set; }
    public string Title { get; set; } = "";
    public string OriginIcao { get; set; } = "";
    public string PlaceIcao { get; set; } = "";
    public string? EventId { get; set; }
    public string? FirmDateKey { get; set; }
    public Guid? ProjectId { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime PostAtUtc { get; set; }
    /// <summary>The last moment a trip for it can still be booked.</summary>
    public DateTime LastMomentUtc { get; set; }
    /// <summary>1 (could skip) to 4 (must go).</summary>
    public int Importance { get; set; }
    /// <summary>How many days either side of StartUtc the client will fly.</summary>
    public double FlexDays { get; set; }
    public TripType TripType { get; set; }
    /// <summary>How many travel.</summary>
    public int Party { get; set; }
    /// <summary>How much of the region's demand this entry carries.</summary>
    public double DemandPercent { get; set; }
    /// <summary>The trip that serves it, once one is booked.</summary>
    public Guid? TripId { get; set; }
}

/// <summary>One contact a company made with a client, and the reply it got.</summary>
public sealed class ClientContact : Entity
{
    public Guid CompanyId { get; set; }
    public Guid ClientId { get; set; }
    public Guid? TripId { get; set; }
    public string Kind { get; set; } = "";
    public Guid? LegId { get; set; }
    /// <summary>The stop of the trip the notice is about.</summary>
    public int Stop { get; set; }
    public string? AirportIcao { get; set; }
    public string ToName { get; set; } = "";
    /// <summary>Whether it went to the client's assistant rather than the client.</summary>
    public bool ToAssistant { get; set; }
    public string Channel { get; set; } = "";
    public string Line { get; set; } = "";
    public DateTime SentUtc { get; set; }
    /// <summary>The new time the notice announced, and the deadline it was held to.</summary>
    public DateTime? AnnouncedUtc { get; set; }
    public DateTime? DeadlineUtc { get; set; }
    /// <summary>How late the notice forecast, and how far ahead of the old time it went.</summary>
    public int ForecastMinutes { get; set; }
    public int LeadMinutes { get; set; }
    /// <summary>How many updates followed the first notice.</summary>
    public int Updates { get; set; }
    /// <summary>The client's answer to a proposed move ("yes"/"no"), if one was asked.</summary>
    public string? MoveAnswer { get; set; }
    /// <summary>What the remedy cost, and the share of the late's cost taken off.</summary>
    public decimal RemedyUsd { get; set; }
    public double SharePercent { get; set; }
    /// <summary>The loyalty the contact moved.</summary>
    public double Loyalty { get; set; }
    /// <summary>A credit the notice gave: what is left of it and until when.</summary>
    public decimal CreditLeft { get; set; }
    public DateTime? CreditUntilUtc { get; set; }
    /// <summary>A proposed move: the odds the client takes it, and the loyalty it costs.</summary>
    public double MoveOddsPercent { get; set; }
    public double MoveLoyalty { get; set; }
    public string? Reply { get; set; }
    public string? ReplyKind { get; set; }
    public DateTime? ReplyUtc { get; set; }
    public string? Remedy { get; set; }
    public string? Result { get; set; }
    /// <summary>When the result was judged.</summary>
    public DateTime? JudgedUtc { get; set; }
    public string? DataJson { get; set; }
}

/// <summary>A client's complaint about a trip, and the company's answer.</summary>
public sealed class ClientComplaint : Entity
{
    public Guid CompanyId { get; set; }
    public Guid ClientId { get; set; }
    public string ClientName { get; set; } = "";
    public string Line { get; set; } = "";
    public ComplaintAnswer Answer { get; set; }
    public DateTime? AnswerByUtc { get; set; }
    public decimal CreditLeft { get; set; }
    public DateTime? CreditUntilUtc { get; set; }
    /// <summary>The trip complained about, and what it earned.</summary>
    public Guid? TripId { get; set; }
    public decimal TripRevenue { get; set; }
}
