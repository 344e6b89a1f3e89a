namespace BelveRo.Core.Clients;

using BelveRo.Core.Inflight;

/// <summary>One client's place in the assistant board. A plain record: it holds answers, not a voice.</summary>
public sealed record AssistantCard(Guid ClientId, string Name, bool ToAssistant, string Rapport,
    IReadOnlyList<ActionStatus> Actions, AssistantDate? Date = null, AssistantQuote? Quote = null,
    AssistantAsk? Ask = null, decimal ThanksUsd = 0m);

/// <summary>A date worth proposing. CanBook records whether it can be booked, Why gives the reason.</summary>
public sealed record AssistantDate(Guid EntryId, string Title, string PlaceIcao, DateTime StartUtc,
    bool CanBook, string Why);

/// <summary>A leg that still wants an answer, carrying the one quote the assistant may quote from, and nothing else.</summary>
public sealed record AssistantQuote(Guid Id, string Route, DateTime DepartsUtc, int Pax, decimal MarketUsd,
    decimal MinUsd, decimal MaxUsd, DateTime AnswerByUtc, decimal? QuotedUsd = null, string OddsLine = "");

/// <summary>Something the assistant must put to the charterer before it writes. Blocked names a fact that stands
/// in the way; Change is something for the assistant to ASK, never to assert.</summary>
public sealed record AssistantAsk(Guid Id, Guid TripId, string Route, string What,
    DateTime AnswerByUtc, string Blocked = null, string Change = null);
