using System;
using System.Collections.Generic;

namespace BelveRo.Contracts;

/// <summary>
/// Response body of POST /ops/generate-weekly-report:
/// the ISO-week key, the render time, the title and sections
/// shaped one for one like the wire's sectioned shape — every finding carries
/// its stable <see cref="FindingResponse.Id"/>, the addressed-id law of
/// PACKET-incidents at work.
/// </summary>
public sealed record WeeklyReportResponse(
    string Week,
    DateTime AtUtc,
    string Title,
    IReadOnlyList<ReportSectionResponse> Sections);
