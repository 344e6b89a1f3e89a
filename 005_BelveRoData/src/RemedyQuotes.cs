namespace BelveRo.Data;

/// <summary>What the catering and car remedies came to, and whether each was taken.</summary>
internal sealed record RemedyQuotes(decimal? CateringUsd, bool CateringAtTop, decimal? CarUsd, bool CarBooked);
