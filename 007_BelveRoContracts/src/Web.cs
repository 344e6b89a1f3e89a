using System;

namespace BelveRo.Contracts;

/// <summary>The crew member signed in with the company's credentials — no other identity, no personal records.</summary>
public sealed record WebSignInRequest(
    string Email,
    string Password,
    bool Remember = false,
    string? TwoFactorCode = null);

/// <summary>The signed-in crew member, the company, and how long the session holds.</summary>
public sealed record WebSessionResponse(
    string Email,
    WebCompanyLine Company,
    bool Remembered,
    DateTime EndsUtc,
    // The antiforgery token the form carries so the web server can extend the
    // session on live HTTP; absent from the sign-in reply, which carries none.
    string? Csrf = null,
    // Whether the sign-in may act at all: a token and every action require it.
    // Absent from every other reply, where nothing is granted.
    bool Actions = false);

/// <summary>The operating company's minimum public identity. Nothing personal: not the pilot.</summary>
public sealed record WebCompanyLine(string Name, string Code, string Callsign, string HomeBaseIcao);

/// <summary>One position reading of an in-air aircraft: the noun a fleet panel renders.</summary>
public sealed record WebPosition(
    double Latitude,
    double Longitude,
    double HeadingDeg,
    string Phase,
    string ToIcao,
    DateTime? LandsUtc,
    int? AltitudeFt,
    int? GroundSpeedKt);
