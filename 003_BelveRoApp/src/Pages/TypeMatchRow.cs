/*
 * Defines an immutable list-row record whose computed properties derive display text and a family
 * chip from its stored fields each time they are read.
 */
using System.Windows;
using System.Windows.Controls;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;
///<summary>One row in a type match list: type name, display text, classification and sim summary.</summary>
public sealed record TypeMatchRow(string TypeName, string Display, string Class, string Family, string Sim, bool IsSelected = false)
{
    /// <summary>
    /// An empty Sim leaves just Class, so no dangling separator appears; for example, Class "A"
    /// with Sim "B" gives "A · B".
    /// </summary>
    public string Detail => Sim.Length == 0 ? Class : $"{Class} · {Sim}";
    /// <summary>
    /// An empty Family gives no chip; otherwise each read builds a new Chip, with its tone taken
    /// from Tones.Rating(Family).
    /// </summary>
    public Chip? FamilyChip => Family.Length == 0 ? null : new(Family, Tones.Rating(Family), "", "");
}
