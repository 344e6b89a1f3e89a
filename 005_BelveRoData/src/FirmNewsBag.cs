/*
 * Collects the day's news lines for each company. Tell sends one story to many companies through
 * Add, which drops an exact repeat of company, line and kind. Public is a separate list that Add
 * and Tell never touch.
 */
namespace BelveRo.Data;

/// <summary>
/// The day's company news, kept per company, each line told once.
/// </summary>
internal sealed class FirmNewsBag
{
    /// <summary>The line and its kind, per company.</summary>
    public List<(Guid Company, string Line, string Kind)> Lines { get; } = [];

    /// <summary>The same story with more to say — who it concerns and who knows it.</summary>
    public List<FirmPublicLine> Public { get; } = [];

    public void Add(Guid company, string line, string kind)
    {
        // The check is a linear scan of the list, and the same line with a different kind is kept
        // as a separate entry.
        if (!Lines.Contains((company, line, kind)))
        {
            Lines.Add((company, line, kind));
        }
    }

    /// <summary>One story, told to everyone it concerns.</summary>
    public void Tell(IEnumerable<Guid> companies, string line, string kind)
    {
        // A company listed twice in the input still gets the line only once.
        foreach (var company in companies)
        {
            Add(company, line, kind);
        }
    }

    /// <summary>
    /// The lines as toasts: the company and its line, without the kind.
    /// </summary>
    public IEnumerable<(Guid Hub, string Line)> Toasts =>
        Lines.Select(l => (l.Company, l.Line));
}
