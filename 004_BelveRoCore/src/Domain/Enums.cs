/*
 * Holds the shared status and kind enums for trips, legs, crew, contracts, aircraft, loans,
 * subcharters and the ledger. Each enum starts at zero with its first member, so an unset field
 * reads as that member, such as Planned, Open, Offered or None. Adding members at the end keeps
 * the numeric values of existing ones. Inserting one in the middle shifts every later value
 * wherever values are stored or compared as numbers.
 */
namespace BelveRo.Core.Domain;

public enum AccountRisk { AtRisk, Kept, Lost, Lapsed }

public enum AgendaKind { Game, Event, Season, Business, Family, Medical }

public enum AgendaStatus { Planned, Posted, FlownElsewhere, Dropped, Contracted }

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

public enum ClientGroup { Corporate, Sports, Medical, Vip }

public enum ClientHistoryKind
{
    Promotion, SecondHome, Move, Child, University, Graduated, Retirement,
    MissedMustGo, Rescue, Referred, FirmOffice, FirmTakeover, ProjectStarted,
    ProjectCompleted, ProjectLapsed, SubCharter, Gift, CameWith,
    AgreementSigned, AgreementEnded, Roadshow, Fortune, School, FirmFolded,
    FirmJoined, FirmFounded, FirmSplit, FirmTalks, FirmFirstCall, ForOperator,
    HeardAboutYou, Wedding, Refused
}

public enum ComplaintAnswer { Open, Nothing, Credit, Refund }

public enum ContractKind { Shuttle, Season, Project }

public enum ContractStatus { Offered, Tendered, Active, Completed, Ended, Taken, Expired }

public enum CrewContract { Monthly, PerFlight, QuickHire }

public enum CrewDutyKind { CrewTrip, BesidePlayer, Travel, Rest }

public enum CrewLegPhase
{
    Planned, Reported, Taxiing, Airborne, Landed, Waiting, Done, Cancelled
}

/// <summary>
/// FirstOfficer is 0 and Captain is 1, so a new CrewRole field defaults to FirstOfficer.
/// </summary>
public enum CrewRole { FirstOfficer, Captain }

public enum CrewStatus { Candidate, Hired, Released, Expired }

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

public enum FboUseKind { Parked, Fuel, HangarNight, HangarMonth, Service, DeIce }

public enum FlightOutcome { InProgress, Valid, Voided, Aborted }

public enum FlightPurpose { Company, Checkride, Freelance, Crew, Delivery }

public enum FlightSessionStatus { Open, Settled, Held, Rejected, Abandoned }

public enum HappeningChoice { Wait, Leave, Accept, Decline, Promise, KeepPlan }

public enum HappeningKind
{
    ClientLate, ExtraPassenger, CateringLate, ArriveSooner, DestinationChange,
    ExtraStop, WeatherChoice
}

public enum HappeningResolver { Player, Default, Crew }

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
    JetCardBalance, ManagementIncome
}

public enum LegServiceKind { Catering, Car, Customs }

public enum LegStatus { Pending, Dispatched, Flown, Voided }

public enum LoanKind { Cash, Aircraft, Lease, LeaseToBuy, Training }

public enum LoanStatus { Active, PaidOff, Defaulted }

public enum ManagementStatus { Offered, Active, Notice, Ended, Declined, Lapsed }

public enum NoticeBy { None, Owner, Company }

public enum OccurrenceStatus
{
    Scheduled, Booked, Flown, FlownLate, Missed, Cancelled, Waived, Released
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

public enum ProjectStatus { Planned, Running, Completed, Lapsed }

public enum RoadshowKind { Listing, Fundraising }

public enum RoadshowStatus { Posted, Booked, Flown, Missed, CalledOff }

public enum SquawkSeverity { Deferrable, Grounding }

public enum SubcharterStatus { Confirmed, Positioning, Flying, Settled, Failed, Recalled }

public enum TenderKind { None, EventGroup, TeamCharter, Roadshow }

public enum TicketKind { Airline, OperatorLift, OwnFlight, HiredFerry }

public enum TicketStatus { Booked, Cancelled, Flown }

/// <summary>
/// None is the zero member, so a trip without a recorded outcome stays distinct from every real
/// result.
/// </summary>
public enum TripOutcome
{
    None, Delivered, Alternate, DeliveredLate, Diverted, Cancelled, NoShow, Stranded, Voided
}

/// <summary>
/// Open is the zero member. Tendered and Booked come after Completed, Cancelled and Voided, so
/// comparing these values with &lt; or &gt; says nothing reliable about progress.
/// </summary>
public enum TripStatus
{
    Open, Taken, Expired, Accepted, Completed, Cancelled, Voided, Tendered, Booked
}

public enum TripType { Executive, Leisure, Medical, Sports }
