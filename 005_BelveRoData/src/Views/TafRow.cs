namespace BelveRo.Data.Views;

/// <summary>
/// A forecast period decoded for a reader: its title, its validity in
/// words, its flight category and the facts it states. Nothing is
/// recomputed from the raw.
/// </summary>
public sealed record TafRow(string Title, string When, string Category, string CategoryTone, IReadOnlyList<TafFact> Facts);
