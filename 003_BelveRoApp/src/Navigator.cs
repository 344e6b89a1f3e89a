/*
 * The one way pages move the shell: a page asks for another page by its view model's type, with an
 * optional view inside it (a tab, an id, "region:…"), and the shell, which alone knows the pages,
 * hears the request and opens it. A request nobody hears goes nowhere.
 */
namespace BelveRo.App;

/// <summary>Asks the shell for a page, by type, and an optional view in it.</summary>
public sealed class Navigator
{
    /// <summary>The page type asked for and the view in it; the shell subscribes.</summary>
    public event Action<Type, string?>? Requested;

    public void To(Type page, string? view = null) => Requested?.Invoke(page, view);

    public void To<TPage>(string? view = null) => To(typeof(TPage), view);
}
