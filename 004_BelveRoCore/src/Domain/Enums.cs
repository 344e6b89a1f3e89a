/*
 * Holds the shared status and kind enums for trips, legs, crew, contracts, aircraft, loans,
 * subcharters and the ledger. Each enum starts at zero with its first member, so an unset field
 * reads as that member, such as Planned, Open, Offered or None. Adding members at the end keeps
 * the numeric values of existing ones. Inserting one in the middle shifts every later value
 * wherever values are stored or compared as numbers.
 */
namespace BelveRo.Core.Domain;

public enum AccountRisk { AtRisk, Kept, Lost, Lapsed }

public enum AgendaKind { Game, Event, Season, Business, Family, Medical, Anniversary, Assessment, AwayTrip, Birthday, Holiday, Meeting, OfficeVisit, Private, Vacation }

public enum AgendaStatus { Planned, Posted, FlownElsewhere, Dropped, Contracted, AwaitingColleague, Booked, Booking, Declared, DeclaredPublicly, Done, Freed, Missed, Occurred, Open, Pending, Planning, Proposed, Released, Scheduled }

public enum AgreementStatus { Offered, Tendered, Active, Ended, Lapsed }

/// <summary>
/// Listed from piston singles up to Vvip. These names differ from the CharterClasses strings
/// (LightJet here, Light there), so AircraftClass.ToString() does not yield a charter class key.
/// </summary>
public enum AircraftClass
{
    PistonSingle, PistonTwin, Turboprop, VeryLightJet, LightJet, MidsizeJet,
    SuperMidsizeJet, Regional, LargeJet, UltraLongRangeJet, Vvip
}

public enum AircraftTenure { Owned, Leased, LeaseToBuy, Rented, Managed, ReliabilityProgram }

public enum CheckrideStatus { Booked, Passed, Cancelled }

public enum ClientGroup { Corporate, Sports, Medical, Vip, Broker, Consultant, Retail, SmallBusiness, Worker }

public enum ClientHistoryKind
{
    Promotion, SecondHome, Move, Child, University, Graduated, Retirement,
    MissedMustGo, Rescue, Referred, FirmOffice, FirmTakeover, ProjectStarted,
    ProjectCompleted, ProjectLapsed, SubCharter, Gift, CameWith,
    AgreementSigned, AgreementEnded, Roadshow, Fortune, School, FirmFolded,
    FirmJoined, FirmFounded, FirmSplit, FirmTalks, FirmFirstCall, ForOperator,
    HeardAboutYou, Wedding, ArrangementOffered, AwardedOn, FirstCall, Invitation, Missed, Moved, OfficeOpened, Refused, Retired, Settled, ClientAsked
}

public enum ComplaintAnswer { Open, Nothing, Credit, Refund }

public enum ContractKind { Shuttle, Season, Project, BiddingSeason, Client, MakerTender, OneTime, Passenger }

public enum ContractStatus { Offered, Tendered, Active, Completed, Ended, Taken, Expired, Accepted, Agreed, Awarded, BiddingOpen, Board, BoughtOut, Cancelled, Draft, Settled, Signed, TakenByThirdParty, UnderReview }

public enum CrewContract { Monthly, PerFlight, QuickHire, DayHire, DayRate, Hourly, Retainer }

public enum CrewDutyKind { CrewTrip, BesidePlayer, Travel, CheckRide, Ferry, Flight, FlightDuty, Flown, Pilot, Rest }

public enum CrewLegPhase
{
    Planned, Reported, Taxiing, Airborne, Landed, Waiting, Done, Cancelled, Arrived, AwaitingDecision, BlockedIn, Boarding, Cruise, DivertChoice, Downed, Holding, Off, Released, Returned, Standby, Superseded, WaitingForRouting
}

/// <summary>
/// FirstOfficer is 0 and Captain is 1, so a new CrewRole field defaults to FirstOfficer.
/// </summary>
public enum CrewRole { FirstOfficer, Captain }

public enum CrewStatus { Candidate, Hired, Released, Expired, Available, OnLeave, Retired }

public enum CrewTrainingStatus { Booked, Done, Cancelled }

/// <summary>
/// None is the zero member, so a date with no tie is exactly what default(DateTie) gives.
/// </summary>
public enum DateTie
{
    None, Event, Tender, Contract, Weather, ClientReturn, EmptyLeg, Calendar, Operator, Crew
}

public enum EmptyLegStatus { Offered, Sold, Withdrawn, Expired }

public enum FboContractStatus { Offered, Active, Ended }

public enum FboUseKind { Parked, Fuel, HangarNight, HangarMonth, Service, DeIce, Arrival }

public enum FlightOutcome { InProgress, Valid, Voided, Aborted }

public enum FlightPurpose { Company, Checkride, Freelance, Crew, Delivery, Positioning, PositioningRepositioning, RoundTripPositioning, RoundTripTrip }

public enum FlightSessionStatus { Open, Settled, Held, Rejected, Abandoned, Paused }

public enum HappeningChoice { Wait, Leave, Accept, Decline, Promise, KeepPlan, Debrief, Keep, Reroute }

public enum HappeningKind
{
    ClientLate, ExtraPassenger, CateringLate, ArriveSooner, DestinationChange,
    ExtraStop, WeatherChoice, AirportClosure, CateringMissing, Choice, JetUp, JourneyPostponed, Minutes, OnTime, SicknessCall, Weather, WeatherClear, WeatherClosure, WeatherDelay
}

public enum HappeningResolver { Player, Default, Crew, Auto, Customer, Office, Perf }

public enum JetCardSource { Offer, Tender }

public enum JetCardStatus { Offered, Active, Ended, Lapsed }

/// <summary>
/// One category per kind of ledger entry, covering income, costs, loan flows, aircraft and FBO
/// deals and excise. StartingCapital is the zero member, so an uninitialised category reads as
/// starting capital rather than failing.
/// </summary>
public enum LedgerCategory
{
    StartingCapital, CharterRevenue, Fuel, VariableCost, Fees, FixedCost,
    Penalty, ExciseCollected, ExciseRemitted, Training, PilotPay, Travel,
    LoanProceeds, LoanPrincipal, LoanInterest, LoanFee, OverdraftInterest,
    AircraftPurchase, AircraftSale, AircraftDelivery, AircraftFerry,
    LeasePayment, LeaseDeposit, LeaseCharge, AircraftRental, MaintenanceWork,
    CrewPay, CrewTravel, HangarRent, FboIncome, FboCosts, FboPurchase,
    FboSale, RentalIncome, CabinInstall, CabinPlanFee, TripServiceIncome,
    TripServiceCost, Subcharter, FboContract, DeIcing, Acquisition,
    JetCardBalance, ManagementIncome, ClientCost, ContractPenalty, CourierFee, Crew, CrewExpense, CrewWages, FboFee, FinalSettlement, Gifts, Goodwill, GoodwillRefund, MaintenanceReserve, Other, Promotion, ReliabilityProgramFee, Revenue, SuspendedPayment, TravelReimbursement, TripRevenue
}

public enum LegServiceKind { Catering, Car, Customs, Turnaround }

public enum LegStatus { Pending, Dispatched, Flown, Voided, Active, Arrived, Blocked, Boarding, Cleared, Confirmed, Delayed, Enroute, Flying, InFlight, InProgress, Ready, ReadyToFly, Rebooked }

public enum LoanKind { Cash, Aircraft, Lease, LeaseToBuy, Training }

public enum LoanStatus { Active, PaidOff, Defaulted }

public enum ManagementStatus { Offered, Active, Notice, Ended, Declined, Lapsed }

public enum NoticeBy { None, Owner, Company }

public enum OccurrenceStatus
{
    Scheduled, Booked, Flown, FlownLate, Missed, Cancelled, Waived, Released, Buyout, CancelledWithNotice, Flying, ReleasedAccount, Rostered, Untaken
}

public enum OperatorDealKind { GoingConcern, Estate }

public enum OperatorDealStatus
{
    Approached, Declined, Asked, Countered, UnderOffer, Closed, Failed, Withdrawn, Lapsed
}

public enum OperatorReactionKind { Undercut, Based, Partnership, Poach }

public enum OperatorReactionStatus
{
    Active, Offered, Accepted, Declined, Matched, Bonus, LetGo, Lapsed, Ended
}

public enum ProjectStatus { Planned, Running, Completed, Lapsed, Green, Standby }

public enum RoadshowKind { Listing, Fundraising, Annual }

public enum RoadshowStatus { Posted, Booked, Flown, Missed, CalledOff }

public enum SquawkSeverity { Deferrable, Grounding, Closure, EveryFlight }

public enum SubcharterStatus { Confirmed, Positioning, Flying, Settled, Failed, Recalled }

public enum TenderKind { None, EventGroup, TeamCharter, Roadshow, Bariatric, TeamNight }

public enum TicketKind { Airline, OperatorLift, OwnFlight, HiredFerry, Flight, Relief }

public enum TicketStatus { Booked, Cancelled, Flown }

/// <summary>
/// None is the zero member, so a trip without a recorded outcome stays distinct from every real
/// result.
/// </summary>
public enum TripOutcome
{
    None, Delivered, Alternate, DeliveredLate, Diverted, Cancelled, NoShow, Stranded, Voided, AllNoShow, Booked, Bumped, Carried, Cleared, Delayed, EarlyNotice, Grounded, LateWithoutReason, Refused, TooLate, VeryLate
}

/// <summary>
/// Open is the zero member. Tendered and Booked come after Completed, Cancelled and Voided, so
/// comparing these values with &lt; or &gt; says nothing reliable about progress.
/// </summary>
public enum TripStatus
{
    Open, Taken, Expired, Accepted, Completed, Cancelled, Voided, Tendered, Booked, Active, Arrived, Ask, Assigned, BenchQueued, CancelledByBuyer, CancelledBySeller, ClientCancelled, Committed, Confirmed, Declined, Delivered, Departed, Dispatched, Draft, Failed, Filled, Flown, Flying, FlyingCrew, Held, InFlight, InHand, InProgress, LoadingDelayed, NoShow, NoShows, Payable, Planned, Prepping, Proposed, Queued, Quoted, Rejected, Returned, Running, Scheduled, SetDown, Settled, Underway, Unstaffed, Unstarted, Withdrawn
}

public enum TripType { Executive, Leisure, Medical, Sports, Adjunct, Cargo, Charter, Event, Ferry, Freelance, ImdPickup, OnDemand, OneWay, Scheduled }
