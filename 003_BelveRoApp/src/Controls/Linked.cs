/*
 * Adapts domain objects for grids and turns plain strings into clickable links. LiveRows keeps its
 * LiveRow wrappers when a refresh brings the same number of items and only swaps their items, so
 * each row raises change events just for the columns whose values differ; a different count
 * rebuilds the list behind a single Reset. Linked supplies attached properties whose change
 * callbacks rebuild a TextBlock's or Span's inlines from AppLinks.Current, either by parsing free
 * text into runs and hyperlinks or by linking one name to the target named by Goes. Every
 * hyperlink is followed through Follow, which closes a modal dialog before navigating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using BelveRo.App.Dialogs;
using BelveRo.App.Shell;

namespace BelveRo.App.Controls;

/// <summary>
/// One row for a grid to show - uniformly, whatever the dealer is looking at.
/// `set` exists so a grid's router can hand each row the new numbers *in
/// place* rather than take the rows away and put fresh ones in their place,
/// which is what losing the cursor, the selection and the scroll was.
/// </summary>
public sealed class LiveRows<T> : System.Collections.ObjectModel.ObservableCollection<LiveRow<T>>
    where T : class
{
    public void Set(IReadOnlyList<T> items)
    {
        // A null list is treated as empty; when no rows are shown, an empty list matches the count
        // and returns without raising anything.
        items ??= [];

        // The same shape as shown (which is what refreshing keeps) - each row
        // is told its new numbers while it stays put.
        if (items.Count == Count)
        {
            // Rows are matched only by position, so row i takes item i even if the items arrive in
            // a different order.
            for (var i = 0; i < items.Count; i++) this[i].Set(items[i]);
            return;
        }
        // Items is the inner list, so clearing and adding here raise no events of their own.
        Items.Clear();
        foreach (var item in items) Items.Add(new(item));
        // One notification standing for all the rows, rather than one for
        // each row added.
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        // Item[] is the indexer name that bindings listen on.
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        // Reset makes a grid reload everything, and every row it now sees is a new LiveRow object.
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}

/// <summary>
/// Shows one domain object to a grid as the object's own properties, read
/// through to the item, so the row can take a new item in place and say only
/// which of its properties changed.
/// </summary>
public sealed class LiveRow<T> : System.ComponentModel.ICustomTypeDescriptor,
    System.ComponentModel.INotifyPropertyChanged
    where T : class
{
    public LiveRow(T item) => Item = item;

    public T Item { get; private set; }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Replaces the item *in place*, which keeps a grid from forgetting where
    /// the cursor was, and raises a change only for each property whose value
    /// differs.
    /// </summary>
    public void Set(T item)
    {
        // old == item is a reference check, since T is a class, and catches the same object
        // without calling Equals; Equals then lets a type with value equality skip an identical
        // snapshot.
        var old = Item;
        // An equal item keeps the row as it was, so a grid hears nothing.
        if (old == item || old.Equals(item)) return;
        // Item is swapped before any event is raised, so a handler that reads through the row sees
        // the new values.
        Item = item;

        // Copied to a local so the null check and the calls use the same handlers; with no
        // listener the item is still swapped but no values are compared.
        var changed = PropertyChanged;
        if (changed is null) return;
        // Each column reads its property from the old and new item through the underlying
        // descriptor, and object.Equals compares the boxed values: a price going from 10.5 to 10.5
        // raises nothing, while 10.5 to 10.6 raises a change named after that property.
        foreach (Read column in Properties)
            if (!Equals(column.Inner.GetValue(old), column.Inner.GetValue(item)))
                changed(this, new System.ComponentModel.PropertyChangedEventArgs(column.Name));
    }

    /// <summary>
    /// Built once for each T from every property TypeDescriptor reports for T, each one wrapped in
    /// Read so a grid sees it as a property of the row; every row of that T shares this read-only
    /// collection.
    /// </summary>
    private static readonly System.ComponentModel.PropertyDescriptorCollection Properties =
        new(System.ComponentModel.TypeDescriptor.GetProperties(typeof(T))
            .Cast<System.ComponentModel.PropertyDescriptor>()
            .Select(static p => new Read(p))
            .ToArray(), readOnly: true);

    /// <summary>
    /// Takes its name, attributes and type from the item's property but reads from the row's
    /// current Item, so a binding to a column follows the row when its item is replaced.
    /// </summary>
    private sealed class Read(System.ComponentModel.PropertyDescriptor inner)
        : System.ComponentModel.PropertyDescriptor(inner)
    {
        public System.ComponentModel.PropertyDescriptor Inner { get; } = inner;
        public override Type ComponentType => typeof(LiveRow<T>);
        public override bool IsReadOnly => true;
        public override Type PropertyType => Inner.PropertyType;
        public override bool CanResetValue(object component) => false;
        public override object? GetValue(object? component) =>
            component is LiveRow<T> row ? Inner.GetValue(row.Item) : null;
        public override void ResetValue(object component) { }
        public override void SetValue(object? component, object? value) =>
            throw new NotSupportedException("A shown row is read only.");
        public override bool ShouldSerializeValue(object component) => false;
        /// <summary>
        /// Change notice comes only from the PropertyChanged raised in Set.
        /// </summary>
        public override bool SupportsChangeEvents => false;
    }

    /// <summary>
    /// A grid that shows a row as text shows the item's own text.
    /// </summary>
    public override string ToString() => Item.ToString()!;

    System.ComponentModel.AttributeCollection System.ComponentModel.ICustomTypeDescriptor.GetAttributes() =>
        System.ComponentModel.AttributeCollection.Empty;
    string System.ComponentModel.ICustomTypeDescriptor.GetClassName() => typeof(T).Name;
    string? System.ComponentModel.ICustomTypeDescriptor.GetComponentName() => null;
    System.ComponentModel.TypeConverter System.ComponentModel.ICustomTypeDescriptor.GetConverter() =>
        new();
    System.ComponentModel.EventDescriptor? System.ComponentModel.ICustomTypeDescriptor.GetDefaultEvent() =>
        null;
    System.ComponentModel.PropertyDescriptor? System.ComponentModel.ICustomTypeDescriptor.GetDefaultProperty() =>
        null;
    object? System.ComponentModel.ICustomTypeDescriptor.GetEditor(Type editorBaseType) => null;
    System.ComponentModel.EventDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetEvents() =>
        System.ComponentModel.EventDescriptorCollection.Empty;
    System.ComponentModel.EventDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetEvents(Attribute[]? attributes) =>
        System.ComponentModel.EventDescriptorCollection.Empty;
    /// <summary>
    /// Both overloads return every column, whatever attributes are asked for.
    /// </summary>
    System.ComponentModel.PropertyDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetProperties() => Properties;
    System.ComponentModel.PropertyDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetProperties(Attribute[]? attributes) => Properties;
    /// <summary>
    /// The row is its own owner, so Read.GetValue receives the LiveRow and reads through to its
    /// Item.
    /// </summary>
    object? System.ComponentModel.ICustomTypeDescriptor.GetPropertyOwner(
        System.ComponentModel.PropertyDescriptor? pd) => this;
}

/// <summary>
/// The spans a string is shown as - each being it or a link to it - and the
/// two widgets that draw text. One definition of how a link is drawn and
/// followed, where it was once this twice over.
/// </summary>
public static class Linked
{
    /// <summary>
    /// Any change to Text, Quiet or Name rebuilds the element's content through Refill.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text", typeof(string), typeof(Linked),
            new PropertyMetadata(null, static (d, _) => Refill(d)));

    /// <summary>Links take the element's own foreground rather than a colour of their own.</summary>
    public static readonly DependencyProperty QuietProperty =
        DependencyProperty.RegisterAttached(
            "Quiet", typeof(bool), typeof(Linked),
            new PropertyMetadata(false, static (d, _) => Refill(d)));

    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);

    public static bool GetQuiet(DependencyObject d) => (bool)d.GetValue(QuietProperty);
    public static void SetQuiet(DependencyObject d, bool value) => d.SetValue(QuietProperty, value);

    /// <summary>
    /// On a TextBlock, Name takes precedence over Text: when set, the whole name becomes one link
    /// to the target of Goes.
    /// </summary>
    public static readonly DependencyProperty NameProperty =
        DependencyProperty.RegisterAttached(
            "Name", typeof(string), typeof(Linked),
            new PropertyMetadata(null, static (d, _) => Refill(d)));

    public static string? GetName(DependencyObject d) => (string?)d.GetValue(NameProperty);
    public static void SetName(DependencyObject d, string? value) => d.SetValue(NameProperty, value);

    /// <summary>
    /// Only TextBlock and Span are handled, and Name applies only to a TextBlock, so a Span always
    /// shows its Text; null Text is shown as an empty string.
    /// </summary>
    private static void Refill(DependencyObject d)
    {
        if (d is TextBlock block)
        {
            var name = GetName(block);
            if (name is not null) { FillNamed(block, name); return; }

            Fill(block, GetText(block) ?? "");
        }
        else if (d is Span span)
            Fill(span, GetText(span) ?? "");
    }

    /// <summary>
    /// A change to Goes refills only a TextBlock that has Name set; on a Hyperlink, Goes is read at
    /// click time by GoesClick.
    /// </summary>
    public static readonly DependencyProperty GoesProperty =
        DependencyProperty.RegisterAttached(
            "Goes", typeof(string), typeof(Linked),
            new PropertyMetadata(null, static (d, e) =>
            {
                if (d is TextBlock block)
                    if (GetName(block) is not null) Refill(block);
            }));

    public static string? GetGoes(DependencyObject d) => (string?)d.GetValue(GoesProperty);
    public static void SetGoes(DependencyObject d, string? value) => d.SetValue(GoesProperty, value);

    /// <summary>
    /// Scrolls the element to the top of the page it is on when this turns true.
    /// </summary>
    public static readonly DependencyProperty ShowWhenProperty =
        DependencyProperty.RegisterAttached(
            "ShowWhen", typeof(bool), typeof(Linked),
            new PropertyMetadata(false, static (d, e) =>
            {
                // Only a change to true acts, so the value must go back to false and then true
                // again to scroll again.
                if (d is FrameworkElement element && e.NewValue is true) Show(element);
            }));

    public static bool GetShowWhen(DependencyObject d) => (bool)d.GetValue(ShowWhenProperty);
    public static void SetShowWhen(DependencyObject d, bool value) => d.SetValue(ShowWhenProperty, value);

    /// <summary>Bring it into view once, when it is drawn in this place.</summary>
    public static readonly DependencyProperty SeenWhenProperty =
        DependencyProperty.RegisterAttached(
            "SeenWhen", typeof(bool), typeof(Linked),
            new PropertyMetadata(false, static (d, e) =>
            {
                // Loaded priority waits until layout has run, so the element has a size and
                // position before it is brought into view.
                if (d is FrameworkElement element && e.NewValue is true)
                    element.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                        (Action)(() => element.BringIntoView()));
            }));

    public static bool GetSeenWhen(DependencyObject d) => (bool)d.GetValue(SeenWhenProperty);
    public static void SetSeenWhen(DependencyObject d, bool value) => d.SetValue(SeenWhenProperty, value);

    private static void Fill(TextBlock block, string text)
    {
        // Setting Text first leaves plain text showing when there is no AppLinks or no link;
        // SetCurrentValue keeps any binding on Text in place.
        block.SetCurrentValue(TextBlock.TextProperty, text);

        var links = AppLinks.Current;
        if (links is null) return;

        var parts = links.Parse(text);
        // With no link among the parts, the text set above stands and the inlines are not rebuilt.
        if (parts.All(p => p.Target is null)) return;

        block.Inlines.Clear();
        Add(block.Inlines, parts, links, GetQuiet(block) ? block : null);
    }

    private static void Fill(Span span, string text)
    {
        // A Span has no plain text of its own to fall back on, so its inlines are always cleared
        // and rebuilt; an empty string leaves it with no inline at all.
        span.Inlines.Clear();

        var links = AppLinks.Current;
        var parts = links?.Parse(text);
        if (links is null || parts is null || parts.All(p => p.Target is null))
        {
            if (text.Length > 0) span.Inlines.Add(new Run(text));
            return;
        }

        Add(span.Inlines, parts, links, GetQuiet(span) ? span : null);
    }

    private static void FillNamed(TextBlock block, string name)
    {
        block.SetCurrentValue(TextBlock.TextProperty, name);

        // An empty name never links, even when Goes resolves to a target.
        var links = name.Length > 0 ? AppLinks.Current : null;
        // A null Goes is looked up as an empty string.
        var target = links?.TargetOf(GetGoes(block) ?? "");
        if (target is null)
        {
            // Nothing to link to - clear a link one left before, and
            // otherwise leave it as it was.
            if (block.Inlines.OfType<Hyperlink>().Any())
            {
                block.Inlines.Clear();
                block.Inlines.Add(new Run(name));
            }
            return;
        }

        block.Inlines.Clear();
        // The name becomes a single part linked to the target and goes through Add like parsed
        // text.
        Add(block.Inlines, [new(name, target)], links!, GetQuiet(block) ? block : null);
    }

    /// <summary>
    /// Parts without a target become plain runs; the others become hyperlinks styled by the AppLink
    /// resource, with the target as Tag and its Tip as tooltip. When quietBy is given, each link's
    /// Foreground is bound to that element's, so the link takes its colour and follows later
    /// changes to it.
    /// </summary>
    private static void Add(InlineCollection inlines, IReadOnlyList<LinkPart> parts,
        AppLinks links, DependencyObject? quietBy)
    {
        foreach (var part in parts)
        {
            if (part.Target is not { } target)
            {
                inlines.Add(new Run(part.Text));
                continue;
            }

            var link = new Hyperlink(new Run(part.Text))
            {
                ToolTip = target.Tip,
                Tag = target,
            };
            link.SetResourceReference(FrameworkContentElement.StyleProperty, "AppLink");
            if (quietBy is not null)
                link.SetBinding(TextElement.ForegroundProperty,
                    new Binding("Foreground") { Source = quietBy });
            // Marked handled so the click goes no further up the tree once the link has been
            // followed.
            link.Click += (_, e) => { Follow(link, links, target); e.Handled = true; };
            inlines.Add(link);
        }
    }

    /// <summary>
    /// Follows a link. From inside a modal dialog the dialog is closed first
    /// and the link is followed once it has gone.
    /// </summary>
    internal static void Follow(DependencyObject from, AppLinks links, LinkTarget target)
    {
        var owner = Window.GetWindow(from);
        // Only a window other than MainWindow counts, and only while the thread is in a modal
        // loop; a secondary window shown without a modal loop navigates at once.
        if (owner is not null && owner is not MainWindow && ComponentDispatcher.IsThreadModal)
        {
            if (owner is ConfirmDialog confirm) confirm.CloseForLink();
            else
            {
                // Setting DialogResult throws for a window that was not shown
                // as a dialog; such a window is simply closed.
                try { owner.DialogResult = false; }
                catch (InvalidOperationException) { owner.Close(); }
            }
            // Queued at Background priority so navigation runs after the close is processed rather
            // than while the dialog is still up.
            owner.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                (Action)(() => links.Go(target)));
            return;
        }

        links.Go(target);
    }

    /// <summary>
    /// Runs before any static member of Linked is first used, including GoesProperty when Goes is
    /// set on a Hyperlink, so the class handler is registered before such a link can be clicked.
    /// </summary>
    static Linked()
    {
        // Registered once for the type rather than wrapping every handler.
        EventManager.RegisterClassHandler(typeof(Hyperlink), Hyperlink.ClickEvent,
            new RoutedEventHandler(GoesClick));
    }

    /// <summary>
    /// Acts only on a Hyperlink whose Goes is non-empty and resolves to a target; any other
    /// hyperlink click passes through untouched.
    /// </summary>
    internal static void GoesClick(object sender, RoutedEventArgs args)
    {
        if (sender is Hyperlink link &&
            GetGoes(link) is { Length: > 0 } goes &&
            AppLinks.Current is { } links &&
            links.TargetOf(goes) is { } target)
        {
            Follow(link, links, target);
            args.Handled = true;
        }
    }

    private static void Show(FrameworkElement element)
    {
        element.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
        {
            // Put it just under the top of the nearest scrolling page, or
            // otherwise simply into view.
            DependencyObject? wander = element;
            while (wander is not null and not ScrollViewer)
                wander = VisualTreeHelper.GetParent(wander);
            // If the element is itself a ScrollViewer, the walk stops at the element, IsAncestorOf
            // is false for itself, and the element is simply brought into view.
            if (wander is ScrollViewer scroller && scroller.IsAncestorOf(element))
            {
                var top = element.TransformToAncestor(scroller).Transform(new System.Windows.Point(0, 0)).Y;
                // The element's top relative to the viewer is added to the current offset, less a
                // 12-pixel margin: with offset 300 and the element 450 below the viewer's top, the
                // viewer scrolls to 738.
                scroller.ScrollToVerticalOffset(scroller.VerticalOffset + top - 12);
            }
            else element.BringIntoView();
        }));
    }
}
