/*
 * Immutable records carry the helper's replies, day-before reminder times and request fields;
 * being records, instances with equal fields compare as equal.
 */
using System;
using System.Text.Json.Serialization;

namespace BelveRo.Core.Clients;

public sealed record AssistantResult(bool Ok, string Message, AssistantCard Card);

/// <summary>
/// Both timestamps are non-nullable, so only the target time and party change can be left absent.
/// </summary>
public sealed record DayBeforeDraw(
	DateTime AskUtc,
	DateTime AnswerByUtc,
	DateTime? ToUtc,
	int? PartyChange)
{
}

/// <summary>
/// Every parameter has a default, so callers name only the fields one request needs; omitted counts
/// and amounts read as zero, not null.
/// </summary>
public sealed record AssistantData(
	Guid? EntryId = null,
	string Title = null,
	string PlaceIcao = null,
	DateTime? StartUtc = null,
	string Request = null,
	bool Always = false,
	DateTime? FromUtc = null,
	DateTime? ToUtc = null,
	int? PartyChange = null,
	string Route = null,
	int Pax = 0,
	decimal MarketUsd = 0,
	decimal? QuotedUsd = null,
	double OddsPercent = 0,
	bool Yes = false,
	DateTime? AnswerByUtc = null,
	Guid? JobId = null,
	decimal Usd = 0,
	int Points = 0)
{
}
