/*
 * Small helper classes for CrewService keep the values a crew query needs, such as the current
 * time, rating info, id sets and service settings, in public fields, and expose methods used as
 * filters, sort keys and projections. Candidates are rated for model fit, given a distance,
 * filtered by fit and range, keyed by pay and turned into CandidateMatch records. Crew members are
 * projected into CrewView records that describe their duty activity. Leave windows split a leaving
 * pilot's trips into covered and uncovered seats, and lift requests test aircraft against a runway
 * length. All fields must be set before any method runs, because the methods read them without
 * null checks.
 */
using System.Globalization;
using System.Linq.Expressions;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;
using BelveRo.Core.Pilot;
using BelveRo.Core.Tracking;
using LegOfTrip = (System.Guid TripId, System.Guid CaptainId, System.Guid? FirstOfficerId, System.Guid? ReliefPilotId, System.Guid? ReliefPilot2Id);

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService {
    private sealed partial class bkz {
        public List<(TripReliefPilot, CrewMember?)> seats; public string at; public DateTime now; public CrewService abqk; public HashSet<Guid> @not; public AircraftRatingInfo info; public int seat;
        /// <summary>
        /// If no entry has seat s, FirstOrDefault returns the default pair, so the rule gets a null
        /// crew member. The seat counts as lacking relief whenever the rule returns any non-null
        /// reason.
        /// </summary>
        internal bool SeatLacksRelief(int s) => CrewRules.ReliefPilotNotAboard(seats.FirstOrDefault(x => x.Item1.Seat == s).Item2, s, at, now, abqk._crewOptions) != null;
        /// <summary>
        /// A member whose ArrivesUtc is null counts as arrived, because a null compared with now is
        /// never greater.
        /// </summary>
        internal bool CanRelieve(CrewMember c) =>
            CrewRules.Available(c, abqk._crewOptions, now) && CrewRules.Rated(c.Ratings, info) && !@not.Contains(c.Id) && !(c.ArrivesUtc > now);
        internal bool IsSeat((TripReliefPilot, CrewMember?) x) => x.Item1.Seat == seat;
    }
    private sealed class RegionById {
        public string regionId;
        internal bool Matches(Region r) => r.Id == regionId;
    }
    /// <summary>
    /// A member is eligible only if the first-officer rule gives no reason and the ratings fit.
    /// They must also not be on a crew trip, riding, the trip's copilot, a relief pilot or queued.
    /// When trip is null, no member matches the copilot check.
    /// </summary>
    private sealed class FirstOfficerCandidates {
        public List<Guid> legs; public string icao; public DateTime now; public CrewService service;
        public AircraftRatingInfo info; public HashSet<Guid> onCrewTrips, riding; public Trip? trip; public HashSet<Guid> relief;
        public Dictionary<Guid, Trip> queued;
        internal bool Eligible(CrewMember c) {
            if (CrewRules.FirstOfficerNotAboard(c, icao, now, service._crewOptions) is not null || !CrewRules.Rated(c.Ratings, info)) return false;
            if (onCrewTrips.Contains(c.Id) || riding.Contains(c.Id) || c.Id == trip?.CopilotId) return false;
            return !relief.Contains(c.Id) && !queued.ContainsKey(c.Id);
        }
    }
    private sealed class UnavailableCrew {
        public CrewService service; public DateTime now; public List<Guid> dispatched; public HashSet<Guid> onDuty;
        /// <summary>
        /// Members already on duty are never reported as unavailable, even when the availability
        /// rule fails.
        /// </summary>
        internal bool IsUnavailable(CrewMember c) => !CrewRules.Available(c, service._crewOptions, now) && !onDuty.Contains(c.Id);
    }
    /// <summary>
    /// leavesOf maps each leaving pilot to the time they leave. Covers indexes it directly and
    /// throws for an unknown pilot, so every caller checks ContainsKey first.
    /// </summary>
    private sealed class LeaveWindow {
        public List<Guid> ids; public Dictionary<Guid, DateTime> leavesOf; public HashSet<(Guid Pilot, Guid Trip)> pastFor;
        /// <summary>
        /// For example, a pilot leaving at 12:00 is covered on a trip whose window opens at 10:00
        /// but not on one opening at 14:00. Abandoned trips always count as covered.
        /// </summary>
        internal bool Covers(Trip t, Guid pilot) => t.Status == TripStatus.Cancelled || t.DepartureWindowStartUtc < leavesOf[pilot];
        /// <summary>
        /// Yields at most two pilots, copilot before captain; a null seat is skipped.
        /// </summary>
        internal IEnumerable<Guid> CoveredPilots(Trip t) => new Guid?[] { t.CopilotId, t.CaptainId }.OfType<Guid>().Where(p => leavesOf.ContainsKey(p) && Covers(t, p));
        /// <summary>
        /// Same test negated, paired with the trip id, with the captain checked first.
        /// </summary>
        internal IEnumerable<(Guid Pilot, Guid Trip)> UncoveredSeats(Trip t) => new Guid?[] { t.CaptainId, t.CopilotId }.OfType<Guid>().Where(p => leavesOf.ContainsKey(p) && !Covers(t, p)).Select(p => (p, t.Id));
        /// <summary>
        /// All four seats are checked, and pilots already recorded in pastFor for this trip are
        /// dropped.
        /// </summary>
        internal IEnumerable<Guid> PilotsNotPast(LegOfTrip l) => new Guid?[] { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id }
            .OfType<Guid>().Where(p => !pastFor.Contains((p, l.TripId)));
    }
    /// <summary>
    /// These filters apply the same leave-window tests to one fixed trip or leg.
    /// </summary>
    private sealed class CoveredFilter {
        public Trip t; public LeaveWindow window;
        internal bool Covered(Guid p) => window.leavesOf.ContainsKey(p) && window.Covers(t, p);
    }
    private sealed class UncoveredFilter {
        public Trip t; public LeaveWindow window;
        internal bool Uncovered(Guid p) => window.leavesOf.ContainsKey(p) && !window.Covers(t, p);
        internal (Guid Pilot, Guid Trip) Seat(Guid p) => (p, t.Id);
    }
    private sealed class LegFilter {
        public LegOfTrip l; public LeaveWindow window;
        internal bool NotPast(Guid p) => !window.pastFor.Contains((p, l.TripId));
    }
    private sealed class LaunchedTrips {
        public CrewMember c; public Func<Trip, bool> isFlying;
        /// <summary>
        /// Only launched trips with the member as captain or copilot count; relief seats are
        /// ignored.
        /// </summary>
        internal bool Flying(Trip t) => t.Status == TripStatus.Accepted && (t.CaptainId == c.Id || t.CopilotId == c.Id);
    }
    private sealed class DutyKeys {
        public Guid crewId; public Company? company;
    }
    private sealed class LiftRequest {
        public string from; public string to; public double runway; public IReadOnlyList<IdleAircraft> idle;
        public List<CrewMember> crew; public List<Guid> ids;
        /// <summary>
        /// Builds an empty quote with zero cost, no options and the given reasons. It uses the from
        /// argument, not the from field.
        /// </summary>
        internal LiftQuote NoLift(string from, params string[] why) =>
            new(from, to, 0, [], [], why);
        internal bool IsFrom(Airport a) => a.Icao == from;
        internal bool IsTo(Airport a) => a.Icao == to;
        /// <summary>
        /// A type with no landing distance always passes. Otherwise, for example, 4,500 ft passes
        /// on a 5,000 ft runway.
        /// </summary>
        internal bool CanLand(AircraftType t) => t.LandingFt is not { } l || l <= runway;
    }
    private sealed class PickedAircraft {
        public Guid aircraftId;
        internal bool IsPicked(LiftOption x) => x.AircraftId == aircraftId;
    }
    private sealed class PickedType {
        public LiftOption pick;
        internal bool IsType(AircraftType t) => t.JetCardName == pick.TypeName;
    }
    private sealed class CandidateFilter {
        public CrewSearch search; public CrewService service;
        /// <summary>
        /// Cleared candidates always pass; ToBeCleared ones pass only when the search allows
        /// trainable crew.
        /// </summary>
        internal bool Fits((CrewMember c, (ModelFit, string)) x) =>
            x.Item2.Item1 == ModelFit.Rated || (search.Trainable && x.Item2.Item1 == ModelFit.Trainable);
    }
    private sealed class CandidateRanking {
        public IReadOnlyDictionary<string, (double Lat, double Lon)> at;
        public string? from; public AircraftRatingInfo info; public DateTime now; public string? region; public string? text;
        public CandidateFilter filter; public CrewRole role; public string? fromRegion;
        public Dictionary<Guid, decimal>? pays; public IReadOnlyList<AircraftType> types;
        public string? moveTo, moveRegion;
        internal (CrewMember, (ModelFit, string)) Rate(CrewMember c) => (c, CrewSearchRules.Fit(CrewRules.Ratings(c.Ratings), info));
        /// <summary>
        /// Returns null when there is no origin or either airport lacks coordinates, and rounds to
        /// whole nautical miles.
        /// </summary>
        internal double? DistanceTo(string icao) {
            if (from == null || !at.TryGetValue(from, out var a) || !at.TryGetValue(icao, out var b)) return null;
            return Math.Round(GeoMath.DistanceNm(a.Lat, a.Lon, b.Lat, b.Lon));
        }
        internal (CrewMember, (ModelFit, string), double?) WithDistance((CrewMember, (ModelFit, string)) x) => (x.Item1, x.Item2, DistanceTo(x.Item1.LocationIcao));
        internal decimal MarketPay((CrewMember, (ModelFit, string), double?) r) =>
            filter.service.PayFor(CrewRules.Ratings(r.Item1.Ratings), r.Item1.TotalHours, r.Item1.Service, r.Item1.Discipline, CrewService.Handling(r.Item1), role, types).Monthly;
        /// <summary>
        /// When pays is set, a member missing from it keys as 0 because GetValueOrDefault is used.
        /// Only a null map falls back to MonthlySalary.
        /// </summary>
        internal decimal PayOf(CrewMember c) => pays?.GetValueOrDefault(c.Id) ?? c.MonthlySalary;
        internal decimal PayKey((CrewMember, (ModelFit, string), double?) r) => PayOf(r.Item1);
        internal decimal PayKey2((CrewMember, (ModelFit, string), double?) r) => PayOf(r.Item1);
        internal decimal PayKey3((CrewMember, (ModelFit, string), double?) r) => PayOf(r.Item1);
        internal CandidateMatch ToMatch((CrewMember, (ModelFit, string), double?) r) {
            // An unknown distance becomes 0 here, but the HasValue check below keeps it from being
            // priced.
            double nm = r.Item3.GetValueOrDefault();
            decimal ticket = 0; double hours = 0;
            // Ticket and hours are computed only when rates exist and the distance is known and at
            // least 1 nm, so a candidate already at the origin costs nothing.
            if (filter.service._charterOptions is { } _charterOptions && r.Item3.HasValue && !(nm < 1)) {
                ticket = Travel.TicketUsd(nm, _charterOptions.Freelance);
                hours = Travel.Hours(nm, _charterOptions.Freelance, fromRegion != null && fromRegion == r.Item1.RegionId);
            }
            // Relocation is proposed only when both the target airport and region are set and the
            // candidate is based in another region. The relocation cost is added only in that
            // case.
            string? move = moveTo != null && moveRegion != null && moveRegion != r.Item1.RegionId ? moveTo : null;
            return new(filter.service.Candidate(r.Item1, types), r.Item3, ticket, hours, r.Item2.Item1, r.Item2.Item2, move,
                move == null ? 0 : filter.service._crewOptions.Relocation.Usd);
        }
    }
    private sealed class DistanceLimit {
        public double within;
        /// <summary>
        /// Candidates with unknown distance are excluded.
        /// </summary>
        internal bool Within((CrewMember, (ModelFit, string), double?) r) => r.Item3 is { } n && n <= within;
    }
    private sealed class MissingAirports { public List<string> missing; }
    private sealed class AirportReads {
        public List<(string Icao, double Lat, double Lon)> read; public Func<string, bool> isMissing;
        /// <summary>
        /// True when no read airport has this ICAO; with an empty list, every code counts as not
        /// read.
        /// </summary>
        internal bool NotRead(string m) => read.All(a => a.Icao != m);
    }
    private sealed class CrewViews {
        public List<Guid> ids; public DateTime since; public List<Guid> cameFrom;
        public ILookup<Guid, CrewDutyPeriod> duties; public List<CrewLeg> legs; public DateTime now;
        public AiCrewDutyOptions dutyOptions; public CrewService service; public IReadOnlyList<AircraftType> types; public Dictionary<Guid, string> operatorNames; public Func<CrewLeg, bool>? onDutyCheck;
        internal CrewView ToView(CrewMember c) {
            // The lookup returns an empty sequence for members with no duty periods.
            var spans = duties[c.Id].Select(DutySpan.Of).ToList();
            var flown = legs.Where(l => l.CaptainId == c.Id || l.FirstOfficerId == c.Id || l.ReliefPilotId == c.Id || l.ReliefPilot2Id == c.Id).ToList();
            // IsOnDuty is stored in onDutyCheck on first use so later views reuse the same
            // delegate.
            var on = onDutyCheck ?? (onDutyCheck = IsOnDuty);
            var rested = CrewDutyRules.RestedFromUtc(spans, dutyOptions);
            // Activity is chosen in this priority: a leg on duty, travel still under way,
            // training, rest not yet over, the next report, then Free.
            string activity = flown.FirstOrDefault(on) is { } leg ? $"On duty: {leg.FromIcao} → {leg.ToIcao}"
                : c.ArrivesUtc is { } en && en > now ? string.Create(CultureInfo.InvariantCulture, $"Travelling to {c.LocationIcao}, landing {en:ddd dd MMM HH:mm}Z")
                : CrewRules.InTraining(c, now) ? string.Create(CultureInfo.InvariantCulture, $"In training at {c.LocationIcao} until {c.TrainingUntilUtc:ddd dd MMM HH:mm}Z")
                : rested is { } until && until > now ? string.Create(CultureInfo.InvariantCulture, $"Resting until {until:ddd dd MMM HH:mm}Z")
                : flown.Count > 0 ? string.Create(CultureInfo.InvariantCulture, $"Reports {flown[0].PlannedReportUtc:ddd dd MMM HH:mm}Z at {flown[0].FromIcao}") : "Free";
            var (fH, flH, faH) = CrewDutyRules.Flown(spans, now);
            var span = flown.FirstOrDefault();
            // Runs from the first flown leg's origin to the last leg's destination, so it relies
            // on the order of legs.
            string? nx = span is not null ? $"{span.FromIcao} → {flown[^1].ToIcao}" : null;
            return service.View(c) with {
                Role = service.RoleOf(c, types),
                Duty = new(activity,
                    rested > now ? rested : null,
                    Math.Round(fH, 1), Math.Round(flH, 1), Math.Round(faH, 1),
                    c.ArrivesUtc is { } ar && ar > now ? c.ArrivesUtc : null),
                CrewTrip = nx,
                CameWith = c.CameWithOperatorId is { } w ? operatorNames.GetValueOrDefault(w) : null
            };
        }
        /// <summary>
        /// A leg counts as on duty once its actual report time, or else its planned one, has passed
        /// and it is not idle.
        /// </summary>
        internal bool IsOnDuty(CrewLeg l) => (l.ReportedUtc ?? l.PlannedReportUtc) <= now && l.Phase != CrewLegPhase.Waiting;
    }
    private sealed class CrewLegMatch {
        public CrewMember c;
        internal bool Flies(CrewLeg l) => l.CaptainId == c.Id || l.FirstOfficerId == c.Id || l.ReliefPilotId == c.Id || l.ReliefPilot2Id == c.Id;
    }
}
