namespace BelveRo.Core.Sharing;

/// <summary>
/// One shared flight as it is listed: where it can be found, where it went, when, and on what.
/// </summary>
public sealed record SharedFlightLine(
    string ShareId,
    string Link,
    string From,
    string To,
    DateTime FlownUtc,
    string Aircraft);
