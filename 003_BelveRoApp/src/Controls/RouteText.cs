/*
 * Renders a list of stop names into a TextBlock's inlines, with a small italic accent-coloured "
 * to " between each pair. Changing either Stops or Codes rebuilds the whole block from scratch,
 * using whatever value the other property holds at that moment. When Codes lines up with Stops and
 * the current link set has a target for a code, that stop becomes a styled hyperlink carrying the
 * code. Otherwise the stop is plain text.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BelveRo.App.Controls;

/// <summary>A route, drawn the way pilots write one: the place first, with each stop set after a small,
/// quiet "to".</summary>
public static class RouteText
{
    public static readonly DependencyProperty StopsProperty =
        DependencyProperty.RegisterAttached("Stops", typeof(IReadOnlyList<string>), typeof(RouteText),
            new PropertyMetadata(null, (d, e) => Write(d as TextBlock, e.NewValue as IReadOnlyList<string>)));

    /// <summary>The places these names are <i>for</i>, in the same order. Given them, each name
    /// that has a link target becomes a link to it.</summary>
    public static readonly DependencyProperty CodesProperty =
        DependencyProperty.RegisterAttached("Codes", typeof(IReadOnlyList<string>), typeof(RouteText),
            new PropertyMetadata(null, (d, _) => Write(d as TextBlock, GetStops(d))));

    public static IReadOnlyList<string> GetStops(DependencyObject d) =>
        (IReadOnlyList<string>)d.GetValue(StopsProperty);

    public static void SetStops(DependencyObject d, IReadOnlyList<string> value) =>
        d.SetValue(StopsProperty, value);

    public static IReadOnlyList<string> GetCodes(DependencyObject d) =>
        (IReadOnlyList<string>)d.GetValue(CodesProperty);

    public static void SetCodes(DependencyObject d, IReadOnlyList<string> value) =>
        d.SetValue(CodesProperty, value);

    private static void Write(TextBlock? block, IReadOnlyList<string>? stops)
    {
        if (block is null) return;
        // The block is cleared before the null check, so setting Stops to null leaves it empty
        // rather than still showing the old route.
        block.Inlines.Clear();
        if (stops is null) return;
        // Only ever the names those codes produced, in the order they did, or not at all: a count that
        // ever missed would put one stop's name on another stop's card.
        var codes = GetCodes(block);
        // For example, three stops with two codes gives no links at all, rather than linking the
        // first two.
        IReadOnlyList<string>? codeOf = codes is not null && codes.Count == stops.Count ? codes : null;
        for (var i = 0; i < stops.Count; i++)
        {
            // "to" isn't a place, so it never links: it's set quiet, small and in the accent, so the
            // places it sits between are the ones you read.
            if (i > 0)
            {
                // The size is taken from the block's font at the time of writing: at 20 the "to"
                // is 12.4. A later font change doesn't resize it until the route is written again.
                var t = new Run(" to ") { FontStyle = FontStyles.Italic, FontSize = block.FontSize * 0.62, BaselineAlignment = BaselineAlignment.Center };
                // This is a resource reference, so the run follows the AccentTextBrush resource if
                // it is replaced later.
                t.SetResourceReference(TextElement.ForegroundProperty, "AccentTextBrush");
                block.Inlines.Add(t);
            }
            // With no current link set, every stop stays plain text.
            LinkTarget? target = codeOf is null ? null : AppLinks.Current?.TargetOf(codeOf[i]);
            if (target is not null)
            {
                var link = new Hyperlink(new Run(stops[i])) { ToolTip = target.Tip };
                link.SetResourceReference(FrameworkContentElement.StyleProperty, "AppLink");
                // The link takes the block's own colour.
                link.SetBinding(TextElement.ForegroundProperty,
                    new System.Windows.Data.Binding("Foreground") { Source = block });
                Linked.SetGoes(link, codeOf[i]);
                block.Inlines.Add(link);
            }
            else block.Inlines.Add(new Run(stops[i]));
        }
        // Screen readers get the plain route, such as "Oslo to Bergen", whether or not its stops
        // are linked.
        AutomationProperties.SetName(block, string.Join(" to ", stops));
    }
}
