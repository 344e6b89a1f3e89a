using System.Collections.Generic;
using System.Windows;

namespace BelveRo.App.Controls;

/// <summary>
/// Expert-mode Earth overlay detail: the state/county borders + city labels, and the rectangles
/// they must never intrude on.
/// </summary>
/// <param name="Borders">True to draw the key state + county (+ country) outlines.</param>
/// <param name="Cities">True to draw major city labels.</param>
/// <param name="KeepClear">Rectangles (physical px, host-window relative) detail must not cross.</param>
/// <param name="Urban">True to render the urban dataset as dots on Earth.</param>
/// <param name="Roads">True to draw the road network.</param>
public sealed record EarthDetail(
    bool Borders,
    bool Cities,
    IReadOnlyList<Rect> KeepClear,
    bool Urban = false,
    bool Roads = false);
