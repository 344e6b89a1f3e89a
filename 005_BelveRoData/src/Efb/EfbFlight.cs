/*
 * Holds one snapshot of the EFB flight page as an immutable positional record, with version,
 * sequence and display strings alongside lists of tags, steps, times and cells. The trailing
 * sections default to null and Ping to 0, so a basic page can leave them out. Equality compares
 * every positional value, and lists compare by their own Equals, which for ordinary lists and
 * arrays is by reference.
 */
using System.Collections.Generic;

namespace BelveRo.Data.Efb
{
    /// <summary>
    /// This is the "flight" page for the EFB. Warnings are pre-formatted
    /// STRINGS because the EFB does no presentation.
    /// </summary>
    public sealed record EfbFlight(
        int         V,
        long        Seq,
        string      SentUtc,
        string      Look,
        string      App,
        string      State,
        string      Headline,
        string      Subtitle,
        IReadOnlyList<EfbTag>    Tags,
        string      Aircraft,
        string      Phase,
        IReadOnlyList<EfbStep>   Steps,
        string      Outcome,
        string      OutcomeTone,
        IReadOnlyList<string>    Warnings,
        IReadOnlyList<EfbTime>   Times,
        string      TimesNote,
        IReadOnlyList<EfbCell>   Remaining,
        IReadOnlyList<EfbCell>   Now,
        EfbComfort? Comfort,
        EfbCheckride?                Checkride = null,
        EfbEvent?                    Event     = null,
        EfbLanding?                  Landing   = null,
        EfbDebrief?                  Debrief   = null,
        IReadOnlyList<EfbAction>?    Actions   = null,
        EfbReply?                    Reply     = null,
        EfbCabin?                    Cabin     = null,
        IReadOnlyList<EfbMidFlight>? MidFlight = null,
        EfbStand?                    Stand     = null,
        long                         Ping      = 0)
    {
        /// <summary>
        /// Kind has no backing field or constructor parameter, so it always returns "flight",
        /// cannot be set and never affects equality; System.Text.Json still writes it by default as
        /// a public readable property.
        /// </summary>
        public string Kind => "flight";
    }
}
