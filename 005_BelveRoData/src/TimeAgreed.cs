namespace BelveRo.Data;

/// <summary>
/// What accepting a quote's stored plan gives back: the outcome of the
/// acceptance and the quote it concerned, if any.
/// </summary>
public sealed record TimeAgreed(AcceptResult Result, TimeQuote? Quote);
