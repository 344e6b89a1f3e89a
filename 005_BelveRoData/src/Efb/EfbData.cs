namespace BelveRo.Data.Efb;

/// <summary>
/// One slice of a recorded flight uploaded in several parts. <paramref name="V"/> is the format
/// version, <paramref name="Ask"/> the token tying the parts to one record, <paramref name="Part"/>
/// the slice's index and <paramref name="Of"/> the total number of parts. The flight's
/// <paramref name="Title"/> and <paramref name="AtcModel"/> travel with the part alongside its
/// <paramref name="Samples"/>.
/// </summary>
public sealed record EfbRecordPart(int V, long Ask, int Part, int Of, string Title, string AtcModel,
    IReadOnlyList<double[]> Samples);

/// <summary>
/// One row of the pilot-side weather brief, as the sim builds it from the conditions at the
/// time of posting (the departure airport, then the destination).
/// </summary>
public sealed record EfbTafRow(string Title, string When, string Category, string Tone,
    IReadOnlyList<EfbCell> Facts, bool At = false);

/// <summary>
/// One row of the outlook ahead of the pilot, with its weather category and display tone.
/// </summary>
public sealed record EfbForecast(string Label, string Time, string Category, string Tone,
    string Note);

/// <summary>
/// One candidate runway of the landing outlook for the destination, with the wind already set
/// against it. Every column arrives composed and is shown as it stands.
/// </summary>
public sealed record EfbRunwayWind(string Runway, string Length, string Headwind,
    string Crosswind, string Tone);
