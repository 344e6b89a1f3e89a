namespace BelveRo.Data;

/// <summary>
/// One dated event for the dashboard activity stream, such as a batch import.
/// Stored by <see cref="ActivityFile"/>.
/// </summary>
public sealed record ActivityItem(
    DateTime WhenUtc,
    string Kind,
    string Text,
    decimal? Amount,
    string Page,
    DateTime AddedUtc = default)
{
    /// <summary>
    /// The moment the row counts as seen. New rows carry when they were appended to
    /// activity.csv (<see cref="ActivityFile"/>); rows appended before that column existed
    /// fall back to <see cref="WhenUtc"/>, the moment the record says it happened.
    /// </summary>
    public DateTime SeenFromUtc =>
        AddedUtc == default ? WhenUtc : AddedUtc;
}
