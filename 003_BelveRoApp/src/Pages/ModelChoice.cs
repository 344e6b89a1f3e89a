/*
 * Holds an aircraft's class name and display name, and ToString returns the display name for list
 * controls.
 */
namespace BelveRo.App.Pages;

/// <summary>
/// A buyable aircraft type for the charter setup's model picker: the class TypeName and the display Name shown in the
/// combo box.
/// </summary>
public sealed record ModelChoice(string TypeName, string Name)
{
    public override string ToString()
    {
        return this.Name;
    }
}
