/*
 * Defines two immutable positional records that carry one account's acquisition page data; the
 * sheet nests the deal record as its nullable Deal member, so both travel together.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>
/// Because this is a positional record, equality compares every member by value, but Gates is
/// compared by list reference, not by its contents.
/// </summary>
public sealed record AcquisitionSheet(
	Guid OperatorId,
	string OperatorName,
	bool Enabled,
	IReadOnlyList<AcquisitionGate> Gates,
	string? Problem,
	AcquisitionDealInfo? Deal,
	decimal Cash,
	string CrewsCapLine);

/// <summary>The seats, money, and lanes on an account's open purchase.</summary>
public sealed record AcquisitionDealInfo(
	Guid Id,
	Guid OperatorId,
	string OperatorName,
	OperatorDealKind Kind,
	OperatorDealStatus Status,
	string State,
	DateTime? AnswerDueUtc,
	decimal? Ask,
	decimal? Fleet,
	decimal? Work,
	double? LeanPercent,
	DateTime? AskExpiresUtc,
	decimal? MinCounter,
	decimal? Counter,
	string? CounterBand,
	DateTime? CounterDueUtc,
	decimal? Price,
	decimal? Deposit,
	bool Financed,
	DateTime? ClosesUtc,
	decimal? CashDue,
	decimal? CashDueFinanced,
	decimal? Loans,
	string? Note,
	AcquisitionBook? Book);
