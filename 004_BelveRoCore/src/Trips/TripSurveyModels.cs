/*
 * Immutable positional records with value equality; optional parameters let callers omit most
 * fields, leaving nulls, zeros and false.
 */
using System;

namespace BelveRo.Core.Trips;

public sealed record TalkClient(string ArchetypeId, double Punctuality,
    double PriceSensitivity, double Loyalty, bool FirmPreferred = false,
    int RecentMoves = 0, bool FavourUsed = false, double? AgendaFlexDays = null,
    bool MustGo = false, DateTime? FreeAfterUtc = null, DateTime? BusyFromUtc = null,
    string? LockedBy = null);

/// <summary>
/// Tier is free text, and Reason defaults to an empty string.
/// </summary>
public sealed record TalkZone(DateTime FromUtc, DateTime ToUtc,
    string Tier, bool Favour = false, string Reason = "");

/// <summary>
/// Scope defaults to MoveScope.FromHere when a caller gives only the stop and start.
/// </summary>
public sealed record TalkAsk(int Stop, DateTime StartUtc, MoveScope Scope = MoveScope.FromHere);

public sealed record TalkBounds(DateTime? NotBeforeUtc = null, double MaxSpanHours = 0);
