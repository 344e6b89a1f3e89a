/*
 * Checks the trip page's pure view helpers without building the UI. ReadinessView is tested for
 * its chip, its sentence and its row order in the blocked, clear and caution cases. HappeningTitle
 * and HappeningCabinLine are tested for how event names are turned into headings and cabin lines.
 * A ledger row is checked to give the same cabin line through TripDossier.ChangedDetail.
 */
using BelveRo.App.Pages;
using BelveRo.Core.Trips;

namespace BelveRo.Tests;

public sealed class TripPageViewModelTests
{
    /// <summary>The aircraft panel's view: the status chip, the sentence under it, and a finding per check.</summary>
    [Theory]
    [InlineData(true, "Available", "Good", "R-123 can fly this leg now.")]
    [InlineData(false, "Not available", "Bad", "R-123 can't fly this leg until this is put right.")]
    public void The_aircraft_view_matches_availability_and_colours_the_findings(bool available, string chip, string level, string line)
    {
        // The same two checks serve both cases: one blocking fuel check and one passing
        // maintenance check. Only the Available flag changes between them, so the chip and line
        // follow that flag while the rows stay the same.
        var readiness = new AircraftReadiness(
            available, "Needs fuel: add about 40 gal.", "R-123", "N1",
            [
                new ReadinessCheck("Fuel", "Needs fuel: add about 40 gal.", Ok: false, Blocks: true),
                new ReadinessCheck("Maintenance", "No maintenance running.", Ok: true, Blocks: false)
            ]);

        // The static helper runs directly on a readiness record, so no view model or services are
        // needed.
        var (chipView, lineText, rows) = TripPageViewModel.ReadinessView(readiness);

        Assert.Equal(chip, chipView.Text);
        Assert.Equal(level, chipView.Level);
        Assert.Equal(line, lineText);
        // Exactly two rows are expected: the blocker first, with the failing check's text, and the
        // passing check after it.
        Assert.Collection(rows,
            r => { Assert.Equal("Bad", r.Level); Assert.Equal("IconClose", r.Icon); Assert.Equal("Needs fuel: add about 40 gal.", r.Text); },
            r => { Assert.Equal("Good", r.Level); Assert.Equal("IconCheck", r.Icon); });
    }

    [Fact]
    public void A_caution_is_flown_and_marked_as_one_in_both_views()
    {
        // The parking check fails without blocking, which makes it a caution on an available
        // aircraft.
        var readiness = new AircraftReadiness(
            true, "R-123 is ready to fly now.", "R-123", "N1",
            [
                new ReadinessCheck("Parking", "R-123 is parked at CYOW, not UTOR; that's where the flight's meant to start. Bring it to UTOR, or dispatch the leg without it to see the reposition the contract prices.",
                    Ok: false, Blocks: false),
                new ReadinessCheck("Maintenance", "No maintenance running.", Ok: true, Blocks: false)
            ]);

        var (chip, line, rows) = TripPageViewModel.ReadinessView(readiness);

        Assert.Equal("Available", chip.Text);
        Assert.Equal("Good", chip.Level);
        // With a single caution the sentence uses the singular "mind the caution".
        Assert.Contains("mind the caution", line);
        // The caution row comes before the passing row and carries the warning icon and the
        // check's own text.
        Assert.Collection(rows,
            r => { Assert.Equal("Warn", r.Level); Assert.Equal("IconAlertCircleOutline", r.Icon); Assert.Contains("parked at CYOW", r.Text); },
            r => { Assert.Equal("Good", r.Level); Assert.Equal("IconCheck", r.Icon); });
    }

    /// <summary>A plain event's name tells the reader what the crew faces: a diversion, shifted winds, a lengthened leg: and "Event" when it says none.</summary>
    [Theory]
    [InlineData("Calibrated winds to match this leg", "Calibrated winds to match this leg")]
    [InlineData("You now fly diversion S2 to KHGR", "Diversion")]
    [InlineData("Diversion S2 to I60", "Diversion")]
    [InlineData("Route over the hills", "Winds shift for the rest of the leg")]
    [InlineData("Headwind grows en route", "Winds shift for the rest of the leg")]
    [InlineData("Extra distance, climb errors", "Winds shift for the rest of the leg")]
    [InlineData("Extra fuel burn", "Fuel burn higher for the rest of the leg")]
    [InlineData("Climb problems", "Less climb climbing the rest of the leg")]
    [InlineData("Weather", "The leg's weather changes")]
    [InlineData("Weather change at midpoint", "The leg's weather changes")]
    [InlineData("Oxygen already consumed on this flight", "A supply runs low")]
    [InlineData("Oxygen level low", "A supply runs low")]
    [InlineData("Something unusual", "Event")]
    [InlineData("", "Event")]
    public void Event_titles_name_what_happened(string name, string expected) =>
        Assert.Equal(expected, TripPageViewModel.HappeningTitle(name));

    /// <summary>What the cabin keeps changing about: a stocked drink, a supper, a plane change: reads as a line in "Changed en route."</summary>
    [Theory]
    [InlineData("You can now request Beverage Kir Royale", "Bar stocked with: Kir Royale")]
    [InlineData("You can now request drinks", "Bar ready with: your usual")]
    [InlineData("You can now request Italian food", "Italian food on the cabin menu")]
    [InlineData("You can now request Appetizer", "Appetiser on the cabin menu")]
    [InlineData("You can now request meal", "Supper on the cabin menu")]
    [InlineData("You can now request Sushi Platter, Drink", "Sushi Platter on the cabin menu, bar ready with: your usual")]
    [InlineData("You are now flying Turboprop Charter 1", "Now flying: Turboprop Charter 1")]
    [InlineData("Hot towel service", "Cabin service: Hot towel service")]
    public void Changes_read_as_cabin_lines(string name, string expected) =>
        Assert.Equal(expected, TripPageViewModel.HappeningCabinLine(name));

    /// <summary>
    /// The strip's text matches one of the cabin-line cases, so both paths must give the same
    /// reading.
    /// </summary>
    [Fact]
    public void A_ledger_row_for_the_same_change_reads_the_same()
    {
        var strip = new LedgerStripView("23:51:33", "Today", "You can now request drinks");
        var row = new LedgerRowView(Guid.NewGuid(), "#2", "12:51 PM", "Today", "Changed en route",
            false, false, new Chip("d", "", ""), [], [strip], [], Guid.NewGuid(), true, null, null, false);

        // The expected text is the one HappeningCabinLine gives for "You can now request drinks".
        Assert.Equal("Bar ready with: your usual", BelveRo.App.TripDossier.ChangedDetail(row));
    }
}
