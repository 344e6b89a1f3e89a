/*
 * Declares the weather and restriction data sources: METAR history and current reports, storms,
 * TAFs and TFR notices. Also names the kinds of open-job change and weather declaration.
 */
namespace BelveRo.Core.Weather;

public interface IMetarHistory
{
    Task<IReadOnlyList<Metar>> MetarsBeforeAsync(
        AirportPoint airport, DateTime atUtc, double hoursBefore,
        CancellationToken ct = default);
}

public interface IMetarSource
{
    /// <summary>
    /// Results are keyed by string, and the return type does not promise an entry for every
    /// requested code, so look each one up with TryGetValue.
    /// </summary>
    Task<IReadOnlyDictionary<string, Metar>> MetarsAsync(
        IEnumerable<string> icaos, CancellationToken ct = default);

    Task<IReadOnlyDictionary<string, Metar>> MetarsAtAsync(
        IEnumerable<AirportPoint> airports, CancellationToken ct = default);
}

public interface IStormSource
{
    Task<IReadOnlyList<Storm>> StormsAsync(CancellationToken ct = default);
}

public interface ITafSource
{
    Task<IReadOnlyDictionary<string, Taf>> TafsAsync(
        IEnumerable<string> icaos, CancellationToken ct = default);
}

public interface ITfrSource
{
    /// <summary>
    /// Notices and ReadUtc are properties, so they hold whatever the last RefreshAsync produced.
    /// ReadUtc is nullable, so a source can report having no read time.
    /// </summary>
    IReadOnlyList<TfrNotice> Notices { get; }
    DateTime? ReadUtc { get; }
    Task RefreshAsync(CancellationToken ct = default);
}

public enum OpenJobChange { None, Moved, Expired }

public enum WeatherDeclaration { Delay, Diversion }
