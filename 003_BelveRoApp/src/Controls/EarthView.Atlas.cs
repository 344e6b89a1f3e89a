/*
 * The pieces a view holds that compare by what they hold. A FrozenAtlas is a list taken once and
 * never changed, equal to another with the same items in the same order, so two views with the
 * same pins or areas are equal records. StepCount is how many wheel steps span the view's reach,
 * from MaxReach in to MinReach, which the zoom bar's notches follow.
 */
using System.Collections;

namespace BelveRo.App.Controls;

/// <summary>A list that never changes after it is made and compares by its items.</summary>
public sealed class FrozenAtlas<T>(List<T> items) : IReadOnlyList<T>, IEquatable<FrozenAtlas<T>>
{
    private readonly T[] _items = [.. items];

    public T this[int index] => _items[index];
    public int Count => _items.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    public bool Equals(FrozenAtlas<T>? other) => other is not null && _items.SequenceEqual(other._items);
    public override bool Equals(object? obj) => obj is FrozenAtlas<T> other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in _items) hash.Add(item);
        return hash.ToHashCode();
    }
}

public sealed partial record EarthView
{
    /// <summary>How many wheel steps (each 1.18 times the reach) span MaxReach to MinReach.</summary>
    public static readonly int StepCount = (int)Math.Round(Math.Log(MaxReach / MinReach) / Math.Log(1.18));
}
