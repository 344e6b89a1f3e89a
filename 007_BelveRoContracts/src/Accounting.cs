namespace BelveRo.Contracts;

/// <summary>
/// One line of the account book for the portal, a loan or a deposit, worded in the portal's
/// own vocabulary rather than by the engine's internal names.
/// </summary>
/// <param name="Kind">What sort of line this is, "loan" or "deposit".</param>
/// <param name="Registration">The registration it sits on, empty for a spent, historical row.</param>
/// <param name="TypeName">The aircraft type, empty when the aircraft is gone.</param>
/// <param name="Principal">The amount the line was taken or deposited for.</param>
/// <param name="Balance">What the loan still stands as, or zero for a deposit.</param>
/// <param name="RepaidShare">How much of a loan has been paid off, on a 0-to-1 scale, absent for a deposit.</param>
/// <param name="PaymentsMade">How many repayments have been taken, zero for a deposit.</param>
/// <param name="Term">The number of repayments the loan was agreed over, zero for a deposit.</param>
/// <param name="Payment">What each repayment is, the agreed standing order for a loan, zero for a deposit.</param>
/// <param name="Weekly">Whether the repayments fall weekly, false means they fall monthly, false for a deposit.</param>
/// <param name="NextDueUtc">When the next repayment falls due, equal to <see cref="System.DateTime.MinValue"/> when there is none.</param>
/// <param name="MissedInARow">How many scheduled repayments in a row have been missed, zero for a deposit.</param>
public sealed record WebLoanLine(
    string Kind,
    string Registration,
    string TypeName,
    decimal Principal,
    decimal Balance,
    double? RepaidShare,
    int PaymentsMade,
    int Term,
    decimal Payment,
    bool Weekly,
    System.DateTime NextDueUtc,
    int MissedInARow);

/// <summary>
/// The figures behind the portal's balance sheet, worded in plain charter language in the
/// same spirit as <see cref="WebLoanLine"/>.
/// </summary>
/// <param name="Cash">What the airline holds at the bank, the cash account balance.</param>
/// <param name="AircraftValue">The book value of the fleet.</param>
/// <param name="Deposits">Money placed with the bank.</param>
/// <param name="Loans">What is still owed on bank loans.</param>
/// <param name="Overdraft">What is drawn on the airline's credit facility.</param>
/// <param name="Assets">Total assets.</param>
/// <param name="Liabilities">Total liabilities.</param>
/// <param name="Equity">The balancing figure, assets less liabilities.</param>
/// <param name="CardBalances">What is owed on the charter's named sign-up options, zero by default.</param>
public sealed record WebSheetLine(
    decimal Cash,
    decimal AircraftValue,
    decimal Deposits,
    decimal Loans,
    decimal Overdraft,
    decimal Assets,
    decimal Liabilities,
    decimal Equity,
    decimal CardBalances = 0m);

/// <summary>
/// The request to run one of the portal's page-initiated actions, free from any page binding
/// concern so the action stays reusable beyond the hosted pages.
/// </summary>
/// <param name="Terms">
/// The negotiation terms, entered as account and period-city codes as on the command line,
/// absent when the action needs none.
/// </param>
public sealed record WebActionRequest(string? Terms = null);

/// <summary>
/// The request to post the cabin crew of one aircraft.
/// </summary>
/// <param name="AircraftId">The aircraft whose crew is being posted.</param>
/// <param name="CaptainId">The captain's employee identifier.</param>
/// <param name="FirstOfficerId">The first officer's employee identifier, absent when the crew is a captain only.</param>
/// <param name="Terms">The agreed terms, optional like the command-line form.</param>
public sealed record WebCrewRequest(System.Guid AircraftId, System.Guid CaptainId,
    System.Guid? FirstOfficerId = null, string? Terms = null);

/// <summary>
/// The plain outcome of a portal action: the action phrases its own note, so the page stays a
/// view. <see cref="More"/> carries optional further detail, such as the reasons a failed
/// sign-up did not take out.
/// </summary>
/// <param name="Note">The note to show on the save-result page.</param>
/// <param name="More">Optional further detail, such as the failed sign-up's listed reasons.</param>
public sealed record WebActionResponse(string Note, string? More = null);
