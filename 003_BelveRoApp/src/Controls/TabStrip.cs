/*
 * Fits tab headers into the available width and reports the rest to the owning items control.
 * Measure sizes every header at its natural width, trims the selected one if it cannot sit beside
 * the overflow button, and asks Pick which headers to show. Arrange reads the flags from that
 * measure, lays the shown headers out left to right, parks the others, and writes their items into
 * the owner's LeftOut property through Tell. Follow subscribes to the owner's SelectionChanged
 * when the panel is loaded and on every measure, so a new selection triggers a new measure;
 * Unloaded unsubscribes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BelveRo.App.Controls;

/// <summary>Tab headers that fit: the ones the room won't take are parked out of sight and listed in <see cref="LeftOutProperty"/> on the owner, for an overflow menu to offer.</summary>
public sealed class TabStrip : Panel
{
    /// <summary>The width, in DIPs, kept free for the overflow button whenever not every header fits.</summary>
    public static readonly DependencyProperty MoreWidthProperty = DependencyProperty.Register(nameof(MoreWidth), typeof(double), typeof(TabStrip), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>
    /// One shared empty collection serves as the default value and as the value written when
    /// nothing is hidden, so Tell's comparisons start from an empty list.
    /// </summary>
    private static readonly ReadOnlyCollection<object> None = new([]);
    /// <summary>
    /// The key stays private, so only this panel can write the value onto the owner.
    /// </summary>
    private static readonly DependencyPropertyKey LeftOutKey = DependencyProperty.RegisterAttachedReadOnly("LeftOut", typeof(ReadOnlyCollection<object>), typeof(TabStrip), new PropertyMetadata(None));

    /// <summary>The items out of sight, in their order.</summary>
    public static readonly DependencyProperty LeftOutProperty = LeftOutKey.DependencyProperty;

    /// <inheritdoc cref="LeftOutProperty"/>
    public static ReadOnlyCollection<object> GetLeftOut(DependencyObject list) => (ReadOnlyCollection<object>)list.GetValue(LeftOutProperty);

    /// <inheritdoc cref="MoreWidthProperty"/>
    public double MoreWidth { get => (double)GetValue(MoreWidthProperty); set => SetValue(MoreWidthProperty, value); }

    /// <summary>
    /// The selector whose SelectionChanged is currently handled; null while nothing is subscribed.
    /// </summary>
    private Selector? _list;
    /// <summary>
    /// One flag per child from the last measure. Arrange reads it, and a child beyond its length is
    /// parked as hidden.
    /// </summary>
    private bool[] _shown = [];

    public TabStrip()
    {
        // Follow ignores a repeat call for the same owner, so calling it from both here and
        // measure subscribes only once.
        Loaded += (_, _) => Follow();
        Unloaded += (_, _) => Unfollow();
    }

    /// <summary>Which headers to show: the selected one always, then the others in order for as long as they fit beside the overflow button.</summary>
    internal static bool[] Pick(IReadOnlyList<double> widths, int open, double room, double more)
    {
        var shown = new bool[widths.Count];
        // Everything fits — no overflow at all; half a pixel of slack for rounding.
        if (widths.Sum() <= room + 0.5)
        {
            Array.Fill(shown, true);
            return shown;
        }
        // Reaching this point means something overflows, so the overflow button's width is
        // reserved first. Example: widths 80, 60, 90, 50 with open 2, room 200 and more 30 sum to
        // 280; left starts at 170, header 2 leaves 80, header 0 leaves 0, and header 1 breaks the
        // loop, so only 0 and 2 show.
        var left = room - more;
        // An open of -1 (nothing selected) or out of range reserves no header.
        if (open >= 0 && open < widths.Count)
        {
            shown[open] = true;
            // A selected header wider than the room drives left negative, and then the first other
            // header with a positive width ends the loop.
            left -= widths[open];
        }
        for (var i = 0; i < widths.Count; i++)
        {
            if (i == open) continue;
            // In order, and no further: one too wide stays out and the rest with it,
            // rather than skipping around it and leaving gaps in the order.
            if (widths[i] > left + 0.5) break;
            shown[i] = true;
            left -= widths[i];
        }
        return shown;
    }

    protected override Size MeasureOverride(Size available)
    {
        Follow();
        UIElementCollection children = InternalChildren;
        var wants = new double[children.Count];
        var open = -1;
        var tallest = 0.0;
        for (int i = 0; i < children.Count; i++)
        {
            var item = children[i];
            // The width is unbounded so each header reports its natural width.
            item.Measure(new Size(double.PositiveInfinity, available.Height));
            wants[i] = item.DesiredSize.Width;
            if (item.DesiredSize.Height > tallest) tallest = item.DesiredSize.Height;
            // Only the first selected child counts as open.
            if (open < 0 && Selector.GetIsSelected(item)) open = i;
        }
        // When headers overflow and the selected one cannot fit beside the button, it is measured
        // again to that room so it can shrink. Example: width 300, MoreWidth 40, selected wants
        // 320, so it is measured at 260.
        if (open >= 0 && wants.Sum() > available.Width + 0.5 && wants[open] > available.Width - MoreWidth + 0.5)
        {
            children[open].Measure(new Size(Math.Max(0, available.Width - MoreWidth), available.Height));
            wants[open] = children[open].DesiredSize.Width;
            tallest = Math.Max(tallest, children[open].DesiredSize.Height);
        }
        _shown = Pick(wants, open, available.Width, MoreWidth);
        var width = 0.0;
        for (int i = 0; i < wants.Length; i++)
            if (_shown[i]) width += wants[i];
        // The height is the tallest child, hidden ones included, and the width includes the button
        // only when some header is hidden.
        return new(_shown.All(show => show) ? width : width + MoreWidth, tallest);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        UIElementCollection children = InternalChildren;
        var x = 0.0;
        List<object>? left = null;
        for (int i = 0; i < children.Count; i++)
        {
            var item = children[i];
            if (i < _shown.Length && _shown[i])
            {
                item.Arrange(new Rect(x, 0, item.DesiredSize.Width, finalSize.Height));
                x += item.DesiredSize.Width;
                continue;
            }
            // A header that does not fit is parked at the right edge with no width, and is
            // reported, so the overflow button can list it.
            item.Arrange(new Rect(finalSize.Width, 0, 0, finalSize.Height));
            (left ??= []).Add(ItemOf(item));
        }
        // A null list means every header fits.
        Tell(left);
        return finalSize;
    }

    /// <summary>The item a header belongs to; a header the generator does not know falls back to its own <c>DataContext</c>, and then to itself.</summary>
    private object ItemOf(UIElement tab)
    {
        var owner = ItemsControl.GetItemsOwner(this);
        var item = owner?.ItemContainerGenerator.ItemFromContainer(tab);
        // The generator returns UnsetValue for a container it did not generate, so that case takes
        // the fallback.
        return item is not null && item != DependencyProperty.UnsetValue ? item : (tab as FrameworkElement)?.DataContext ?? tab;
    }

    /// <summary>Into the owning items control's own property, and only when the hidden items changed.</summary>
    private void Tell(List<object>? leftOut)
    {
        var owner = ItemsControl.GetItemsOwner(this);
        if (owner is null) return;
        var was = GetLeftOut(owner);
        // A new collection is set only when the contents differ, so an arrange that hides the same
        // items raises no property change for bindings.
        if (leftOut is null ? was.Count == 0 : was.SequenceEqual(leftOut)) return;
        owner.SetValue(LeftOutKey, leftOut is null ? None : leftOut.AsReadOnly());
    }

    /// <summary>Watches the owning selector, so a newly selected header is measured again and brought into view.</summary>
    private void Follow()
    {
        // The method returns here when there is no owner, the owner is not a Selector, or that
        // selector is already being watched.
        if (ItemsControl.GetItemsOwner(this) is not Selector strip || strip == _list) return;
        Unfollow();
        _list = strip;
        strip.SelectionChanged += Reselected;
    }

    private void Unfollow()
    {
        if (_list is not null) _list.SelectionChanged -= Reselected;
        _list = null;
    }

    private void Reselected(object sender, SelectionChangedEventArgs e)
    {
        // Only the owner's own selection, not one bubbling up from a selector inside a tab.
        if (e.OriginalSource == _list) InvalidateMeasure();
    }
}
