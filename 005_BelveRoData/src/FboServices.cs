namespace BelveRo.Data;

/// <summary>
/// Which services a company has contracted at a specific FBO: 24-hour opening
/// and customs attendance.
/// </summary>
public sealed record FboServices(
    string FboId,
    bool   OpenAllNight,  // 24 hours
    bool   Customs);      // customs attendance
