/*
 * Starts temporary client states after a trip closes by checking the outcome, the flight block
 * times and the client's recent trip history, and passing each match to ClientStates.Begin. The
 * wary and stretched states exclude each other, while long-haul, recovery and weary are checked
 * separately, so one closure can start several states. The agenda key and recent trips are read
 * from the save database without tracking.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>Starts the client states that a closed trip brings about.</summary>
    private async Task StartClientStatesAsync(Client client, Trip trip, TripOutcome outcome,
        IReadOnlyList<FlightLog> flights, SaveDbContext db, CancellationToken ct)
    {
        ClientStatesOptions opts = _charter.Clients.Styles.States;
        // When the options are missing or disabled, no state starts and no query runs.
        if (opts is null || !opts.Enabled)
        {
            return;
        }

        // A single timestamp is read so that every state and the weary window share the same
        // moment.
        DateTime now = Now;

        // --- A trip with a waived weather diversion that closed badly leaves the client wary.
        if (trip.WeatherDiversionWaived && outcome is TripOutcome.Diverted or TripOutcome.DeliveredLate
                or TripOutcome.Cancelled or TripOutcome.NoShow)
        {
            // Only a Diverted outcome is unique to this branch, so a delayed trip without a waived
            // diversion falls through to the stretched check.
            ClientStates.Begin(client, "StormWary", now, opts,
                "Wary after the weather", trip.DestinationIcao,
                source: "closure");
        }
        // --- A rough outcome, or a bad excuse, stretches a client out.
        else if (outcome is TripOutcome.DeliveredLate or TripOutcome.Cancelled or TripOutcome.NoShow || TripRules.LateWithoutReason(trip))
        {
            ClientStates.Begin(client, "Stretched", now, opts,
                "Stretched after a bad trip");
        }

        // --- A long flight leaves the client resting for a while.
        if (flights.Where(f => f is { BlockOutUtc: not null, BlockInUtc: not null })
                .Select(f => (f.BlockInUtc!.Value - f.BlockOutUtc!.Value).TotalHours)
                .DefaultIfEmpty(0).Max() >= opts.LongHaulHours
            && outcome is TripOutcome.Delivered or TripOutcome.DeliveredLate)
        {
            // Uses the longest block time among flights that have both times. For example, a
            // 5.5-hour leg meets a LongHaulHours of 5. With no timed flights the value is 0.
            ClientStates.Begin(client, "LongHaul", now, opts,
                $"Resting after a long flight to {trip.DestinationIcao}");
        }


        // --- A treatment pickup starts recovery only if the client is a patient at the destination.
        if (trip.Type == TripType.Medical && outcome is TripOutcome.Delivered or TripOutcome.DeliveredLate)
        {
            // When _boardTime is null, there are no institutions and no recovery can start.
            IReadOnlyList<Institution>? institutions = _boardTime?.Institutions();
            if (institutions is { Count: > 0 })
            {
                IReadOnlySet<string>? patientAt = ClientStates.PatientAt(client, InstitutionIndex.Of(institutions));
                if (patientAt is not null && patientAt.Contains(trip.DestinationIcao))
                {
                    // The agenda key is looked up only when the trip has an agenda entry, and it
                    // stays null otherwise.
                    string? at = trip.AgendaEntryId is { } entry
                        ? await db.ClientAgendaEntries.AsNoTracking().Where(e => e.Id == entry).Select(e => e.Key).FirstOrDefaultAsync(ct)
                        : null;
                    if (ClientStates.StartsRecovery(client.Id, trip.Id, trip.DestinationIcao, patientAt, at, opts))
                    {
                        DateTime followUp = ClientStates.FollowUp(client.Id, trip.Id, now, opts);
                        // The last date is the day after the follow-up, so a follow-up on day 10
                        // gives day 11. State dates are written only when Begin returns true.
                        if (ClientStates.Begin(client, "Recovering", now, opts,
                                "Recovering after a treatment", trip.DestinationIcao,
                                followUp, null, null, followUp.Date.AddDays(1))
                            && _boardTime is not null)
                        {
                            await _boardTime.PlaceStateAgendasAsync(client, now, db, ct);
                        }
                    }
                }
            }
        }

        // --- Weary: too many closed trips within the window, and the client drags for a while.
        DateTime since = now.AddDays(-opts.WearyWindowDays);
        // Counts the client's other completed or failed trips departing within the window, with
        // the "Company" query filter ignored. The current trip is excluded here and added once
        // below.
        int recent = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(t => t.ClientId == client.Id && t.Id != trip.Id
                        && (t.Status == TripStatus.Completed || t.Status == TripStatus.Cancelled)
                        && t.DepartureWindowStartUtc >= since && t.DepartureWindowStartUtc <= now)
            .CountAsync(ct);
        // For example, 3 earlier trips plus this one passes 4 to Weary along with TripsPerYear.
        if (ClientStates.Weary(recent + 1, client.TripsPerYear, opts))
        {
            ClientStates.Begin(client, "Weary", now, opts,
                "Weary after a run of trips");
        }
    }
}
