namespace BelveRo.Data;

/// <summary>
/// The charter desk's crew brief: the hired airframe, the crew and passenger manifest, the
/// route, and the fuel order.
/// </summary>
public sealed record CharterBriefing(DateTime ReportUtc, DateTime DepartureUtc, DateTime ArrivalUtc,
    bool TimesFromOfp, string FirstOfficer, string DepartureFbo, string ArrivalFbo,
    string FuelOrder, string Overnight, IReadOnlyList<string> Manifest,
    string AircraftType = "", string Tail = "", double DistanceNm = 0, double BlockMinutes = 0,
    string AircraftName = "", string Ground = "");
