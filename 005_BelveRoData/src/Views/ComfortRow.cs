namespace BelveRo.Data.Views
{
    /// <summary>
    /// One row of the card about what the passengers feel, made ready to draw: the
    /// quantity, where it is now, the most it reached and the most it may, and the
    /// last thing it did.
    /// </summary>
    public sealed record ComfortRow(string Name, string Now, string Reached, string Limit, Chip Past);
}
