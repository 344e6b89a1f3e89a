namespace BelveRo.Data.Views
{
    /// <summary>
    /// A coloured label, for a card that has to show a state without saying much of it.
    /// The tone names a colour the view maps (<c>"Good"</c>, <c>"Bad"</c>, <c>"Muted"</c>, ...).
    ///
    /// The icon names a glyph, looked up on the UI side. With one, the glyph leads the
    /// text in the chip's own colour. <see cref="Text"/> stays the chip's meaning.
    /// </summary>
    public sealed record Chip(string Text, string Tone, string Icon = "", string ToolTip = "")
    {
        /// <summary>Whether there is a glyph to draw.</summary>
        public bool HasIcon => Icon.Length > 0;
    }
}
