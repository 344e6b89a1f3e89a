/*
 * Bundles a trip, its legs, places keyed by string, service rows and an optional set of leg ids;
 * each property wraps one backing field, set by the constructor or an initializer and fixed
 * afterwards.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CabinService : ICabinService
{
    private sealed partial record Booking
    {
        /// <summary>
        /// WeatherCarLegs stays null when a caller passes only the first four values.
        /// </summary>
        public Booking(Trip Trip, IReadOnlyList<ItineraryLeg> Plans,
            IReadOnlyDictionary<string, Place> Places, List<LegService> Rows,
            IReadOnlySet<Guid>? WeatherCarLegs = null)
        {
            quv = Trip;
            quw = Plans;
            qux = Places;
            quy = Rows;
            quz = WeatherCarLegs;
        }

        public Trip Trip
        {
            get => quv;
            init => quv = value;
        }

        public IReadOnlyList<ItineraryLeg> Plans
        {
            get => quw;
            init => quw = value;
        }

        public IReadOnlyDictionary<string, Place> Places
        {
            get => qux;
            init => qux = value;
        }

        /// <summary>
        /// Only the reference is fixed after construction; being a List, its rows can still be
        /// added or removed.
        /// </summary>
        public List<LegService> Rows
        {
            get => quy;
            init => quy = value;
        }

        public IReadOnlySet<Guid>? WeatherCarLegs
        {
            get => quz;
            init => quz = value;
        }

        /// <summary>
        /// Outputs follow constructor order, so var (trip, plans, places, rows, weather) = booking
        /// unpacks all five.
        /// </summary>
        public void Deconstruct(out Trip Trip, out IReadOnlyList<ItineraryLeg> Plans,
            out IReadOnlyDictionary<string, Place> Places, out List<LegService> Rows,
            out IReadOnlySet<Guid>? WeatherCarLegs)
        {
            Trip = this.Trip;
            Plans = this.Plans;
            Places = this.Places;
            Rows = this.Rows;
            WeatherCarLegs = this.WeatherCarLegs;
        }
    }
}
