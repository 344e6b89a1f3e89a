/*
 * Turns a snapshot of the cabin into card rows, each with a text and a chip: the seatbelt sign,
 * the air, the drinks, the meal, turbulence calls, the descent call and who serves. A closing line
 * sums up the passengers' rating. Of builds every row in a fixed order, and Service settles the
 * two service rows. InflightCardView then carries the rows with the sign button's label and the
 * notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelveRo.Core.Cabin;
using BelveRo.Core.Inflight;

namespace BelveRo.Data.Views
{
    /// <summary>
    /// The cabin, ready to be put on a card: the seatbelt sign, the service, the air,
    /// and what is left of each thing you could still do. Reads the cabin's state.
    /// </summary>
    public sealed record InflightCardView(IReadOnlyList<InflightRow> Rows, string SignButton, string Message,
                                          string Effect, string EffectTone)
    {
        /// <summary>
        /// An empty notice means the card shows no message line.
        /// </summary>
        public bool HasMessage => Message.Length > 0;

        /// <summary>
        /// Rows is compared item by item, because a record's own equality would compare the list by
        /// reference, so two cards with equal rows would differ.
        /// </summary>
        public bool Equals(InflightCardView? other) =>
            other is not null
            && SignButton == other.SignButton && Message == other.Message
            && Effect == other.Effect && EffectTone == other.EffectTone
            && Rows.SequenceEqual(other.Rows);

        /// <summary>
        /// Hashes only the row count, which equal row sequences always share.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(SignButton, Message, Effect, EffectTone, Rows.Count);
    }

    public static class CabinCards
    {
        /// <summary>
        /// Fixed culture, so counts and ratings are written the same way whatever the machine's
        /// settings.
        /// </summary>
        private static System.Globalization.CultureInfo Inv => System.Globalization.CultureInfo.InvariantCulture;

        public static InflightCardView Of(CabinNow now, InflightOptions o)
        {
            // With the sign off, the chip turns Bad while the air's tone is Bad or the aircraft
            // taxis. Otherwise it stays Muted.
            var rows = new List<InflightRow>
            {
                new("Seatbelt sign", now.SignOff ? $"off (set from {now.SignSource})" : $"on (set from {now.SignSource})",
                    now.SignOff ? new Chip("Off", now.AirTone == "Bad" || now.Taxiing ? "Bad" : "Muted")
                                : new Chip("On", "Good")),
                new("The air", now.Air switch
                {
                    "Rough air" => "rough: belts on, and the service stops",
                    "Light chop" => "light chop: belts advised",
                    "Smooth" => "smooth",
                    "Taxiing" => "taxiing: belts on while the aircraft moves",
                    _ => now.Air.ToLowerInvariant(),
                }, new Chip(now.Air, now.AirTone)),
            };

            rows.Add(Service("Drinks", now, InflightServing.Drinks, now.DrinksOver));

            // An empty reason means the meal can be served. For example, Hot catering with no
            // galley gives "hot catering, and no galley to serve it".
            string whyMeal = now.Leg.Catering == null ? "no catering booked"
                : !InflightRules.CanServeMeal(now.Leg.Catering, now.Leg.Galley)
                    ? $"{Level(now.Leg.Catering)} catering, and no galley to serve it" : "";
            // The meal row is Possible only when no reason was found, and the reason becomes its
            // text.
            rows.Add(Service("The meal", now, InflightServing.Meal, now.MealOver, whyMeal.Length == 0, whyMeal));

            rows.Add(new InflightRow("Turbulence calls", string.Format(Inv, "{0} of {1} left", now.CallsLeft, now.CallsPerFlight),
                now.CallsLeft > 0 ? new Chip("Ready", "Good") : new Chip("None left", "Muted")));
            rows.Add(new InflightRow("Descent call", now.DescentCalled ? "made: judged at the landing"
                : "not yet: make it near the descent",
                now.DescentCalled ? new Chip("Made", "Good") : new Chip("To make", "Muted")));
            rows.Add(new InflightRow("Served by", now.Leg.Attendant ? "the cabin attendant"
                : "the passengers themselves (half the credit)",
                new Chip($"{now.Leg.Pax} aboard", "Muted")));

            // Both figures are shown with two decimals as soon as either is above zero.
            string? rating = now.Credit > 0 || now.Penalty > 0
                ? string.Format(Inv, "{0:0.00} better, {1:0.00} worse on the passengers' rating so far", now.Credit, now.Penalty)
                : "nothing on the passengers' rating yet";

            // The tone is Bad when the penalty outweighs the credit, for example 0.30 against
            // 0.20. It is Good when there is any credit at all, and Muted otherwise.
            return new InflightCardView(rows,
                SignButton: now.SignOff ? "Seatbelt sign on" : "Seatbelt sign off",
                Message: now.Notice,
                Effect: rating,
                EffectTone: now.Penalty > now.Credit ? "Bad" : now.Credit > 0 ? "Good" : "Muted");
        }

        /// <summary>
        /// Checks in this order: serving now, then finished or recorded, then impossible, then
        /// ready.
        /// </summary>
        private static InflightRow Service(string name, CabinNow now, InflightServing kind, bool over,
                                           bool possible = true, string why = "")
        {
            // Served minutes are floored before formatting, so 4.7 of 10 reads "4 of 10 min" and
            // not the rounded "5".
            if (now.Serving == kind)
                return new InflightRow(name,
                    string.Format(Inv, "under way: {0:0} of {1:0} min", Math.Floor(now.ServedMinutes), now.NeededMinutes),
                    new Chip("Serving", "Good"));

            // A recorded item is matched by the row's display name.
            var item = now.Items.FirstOrDefault(i => i.Name == name);
            // A recorded item gives its own result, and "Cost" if it had any effect above zero. A
            // service that is over but unrecorded just reads "over".
            if (over || item != null)
                return new InflightRow(name, item?.Result ?? "over",
                    item != null && item.Effect > 0 ? new Chip("Cost", "Bad") : new Chip("Done", "Good"));

            if (!possible) return new InflightRow(name, why, new Chip("Can't", "Muted"));

            // The chip turns Good only while cruising with the sign off.
            return new InflightRow(name, now.Cruising ? "ready: the sign off, in cruise" : "in cruise, with the sign off",
                new Chip("Ready", now.Cruising && now.SignOff ? "Good" : "Muted"));
        }

        /// <summary>
        /// Anything but Hot or Full, null included, reads "light".
        /// </summary>
        private static string Level(CateringLevel? level) => level switch
        {
            CateringLevel.Hot => "hot",
            CateringLevel.Full => "full",
            _ => "light",
        };
    }
}
