/*
 * Turns the desktop's flight debrief view and a charter board booking row into the records the
 * tablet's EFB receives, copying fields across one by one. Debrief trims each list to a fixed size
 * and blanks the comfort and FBO parts that the view says are absent; Booking works out the line
 * telling whether the booking can start now. Both are plain static mappings with no state between
 * calls.
 */
using System.Linq;
using BelveRo.App.Pages;
using BelveRo.Data.Efb;

namespace BelveRo.App.Efb;

// The pilot's own EFB, on the tablet. The debrief the desktop draws is put into lines as the desktop draws it, the charter board's
// rows likewise.
public static class EfbDesktopPayloads
{
    public static EfbDebrief Debrief(FlightDebriefView d) => new(
        d.Route,
        d.When,
        d.Aircraft,
        new EfbTag(d.Outcome.Text, d.Outcome.Tone),
        d.RowNet,
        d.RowNetTone,
        d.Money.Where(m => !m.IsTotal).Take(11).Concat(d.Money.Where(m => m.IsTotal).Take(1))
            .Select(m => new EfbMoneyLine(m.Label, m.Detail, m.Amount, m.Tone, m.IsTotal)).ToList(),
        d.MoneyNote,
        d.Checks.Take(10).Select(c => new EfbCheckLine(c.Name, c.Detail, c.Effect, c.Tone)).ToList(),
        d.ChecksNote,
        d.HasComfort ? d.ComfortValue : "",
        d.HasComfort ? d.ComfortWords : "",
        d.ComfortTone,
        d.ComfortReasons.Take(6).ToList(),
        d.Standing.Take(8).Select(s => new EfbStandingLine(s.Who, s.Note, s.Change.Text, s.Change.Tone, s.Now)).ToList(),
        d.StandingNote,
        d.CardWords,
        d.FboWelcome,
        d.FboWelcomeDetail,
        d.HasFboWelcome ? d.FboWelcomeTone : "",
        d.HasWhileYouFlew ? new List<EfbAlert>(d.WhileYouFlew.Select(w => new EfbAlert(w.Text, w.Tone))) : null,
        d.WhileNote);

    public static EfbBooking Booking(BookingRow r)
    {
        // A row that can start gets a fixed prompt with tone "Good"; any other row shows its
        // NotNow reason with tone "Warn".
        var (active, activeTone) = r.CanStart
            ? ("Can start now: from the Charter board's Booked tab on the desktop", "Good")
            : (r.NotNow, "Warn");
        return new EfbBooking(
            r.Id.ToString(), r.KindChip.Text, r.KindChip.Tone, r.DepartsLabel, r.Departs, r.DepartsIn, r.RouteShort,
            r.ClientName, r.Aircraft, r.Price, r.MissedAfter, r.DueChip?.Text ?? "", r.DueChip?.Tone ?? "",
            active, activeTone, r.Clash, r.Reposition);
    }
}
