/*
 * Brings the collection in line with a new list by skipping the matching head and tail, then
 * removing and reinserting only the middle, so unchanged items keep their identity; when the
 * middle needs more than mostEdits changes, Reset replaces everything under one notification.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BelveRo.App.Pages;

/// <summary>Observable collection that applies only the edits needed.</summary>
/// <remarks>
/// Matching leading and trailing items keep their identity; only the
/// differing middle is removed and reinserted. Past the edit budget the
/// whole collection is reset with a single notification.
/// </remarks>
public sealed class ResettableCollection<T> : ObservableCollection<T>
{
    public void Update(IReadOnlyList<T> items,
        IEqualityComparer<T>? same = null,
        int mostEdits = 64)
    {
        var cmp = same ?? EqualityComparer<T>.Default;

        int head = 0;
        while (head < Count && head < items.Count
            && cmp.Equals(this[head], items[head]))
            head++;

        int tail = 0;
        // Capped at what remains past the head on both sides so no item counts twice: old [A,B,C]
        // and new [A,C] give head 1, tail 1, one removal and no insert.
        while (tail < Count - head && tail < items.Count - head
            && cmp.Equals(this[Count - 1 - tail],
                items[items.Count - 1 - tail]))
            tail++;

        int removeAt = Count - head - tail;
        int insertAt = items.Count - head - tail;
        // Each remove or insert raises its own event, while Reset raises one.
        if (removeAt + insertAt > mostEdits) { Reset(items); return; }

        for (int removed = 0; removed < removeAt; removed++)
            RemoveAt(head);
        for (int added = 0; added < insertAt; added++)
            base.Insert(head + added, items[head + added]);
    }

    public void Reset(IEnumerable<T> items)
    {
        CheckReentrancy();
        Items.Clear();
        foreach (var item in items) Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Reset));
    }
}
