/*
 * Immutable positional records define the wire shapes for device pairing. A DeviceLinkTerms is
 * shown on the approving phone, and its Terms text is sent back word for word in a
 * DeviceApproveRequest. DeviceView entries are gathered into a DevicesResponse for listing. The
 * records hold data only, with value equality; checking of codes, expiry and limits happens
 * wherever they are built or read.
 */
using System;
using System.Collections.Generic;

namespace BelveRo.Contracts;

/// <summary>
/// Your half of the device handoff, shown on YOUR phone before you type your
/// passphrase. Carries the asked-for terms so you approve exactly what you see:
/// a phone meant for reading shows as read-only, a wrong or stale code says so
/// instead of leaving you to guess.
/// <para><c>Kind</c> is the LAPTOP's own account tier (the asking device) —
/// what the Terms sentence describes. YOUR account tier stays confidential and
/// is not sent; the server authorizes on it when you type your passphrase.</para>
/// </summary>
public sealed record DeviceLinkTerms(
    string Code,
    string Name,
    string Kind,
    DateTime AskedUtc,
    DateTime ExpiresUtc,
    string Terms,
    bool SameNetwork);

/// <summary>The phone's approval step — the second half of the handoff: the
/// exact words shown on your phone, so the laptop gets precisely what you
/// approved and not whatever its wire offered.</summary>
public sealed record DeviceApproveRequest(string Terms);

/// <summary>One pair on the list: a name, a kind, when, and when it was last
/// heard from. Never the secret — a pair is found by asking, never by reading.
/// <c>IsThis</c> marks the one that made the call.</summary>
public sealed record DeviceView(
    Guid Id,
    string Name,
    string Kind,
    DateTime LinkedUtc,
    DateTime LastSeenUtc,
    string Version,
    bool IsThis = false);

/// <summary>
/// Max travels beside the list as a separate number; nothing here ties Devices.Count to it, so any
/// cap is applied by the code that builds or reads the response.
/// </summary>
public sealed record DevicesResponse(
    IReadOnlyList<DeviceView> Devices,
    int Max);

/// <summary>
/// Date, EndDate and Tier are plain strings, so the type checks no date format or tier value; only
/// Date and Tier are non-nullable.
/// </summary>
public sealed record FixEventRequest(
    string? Name,
    string? AirportIcao,
    string Date,
    string? EndDate,
    string Tier,
    string? Note);
