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
        private readonly Trip _trip;
        private readonly IReadOnlyList<ItineraryLeg> _plans;
        private readonly IReadOnlyDictionary<string, Place> _places;
        private readonly List<LegService> _rows;
        private readonly IReadOnlySet<Guid>? _weatherCarLegs;

        /// <summary>
        /// WeatherCarLegs stays null when a caller passes only the first four values.
        /// </summary>
        public Booking(Trip Trip, IReadOnlyList<ItineraryLeg> Plans,
            IReadOnlyDictionary<string, Place> Places, List<LegService> Rows,
            IReadOnlySet<Guid>? WeatherCarLegs = null)
        {
            _trip = Trip;
            _plans = Plans;
            _places = Places;
            _rows = Rows;
            _weatherCarLegs = WeatherCarLegs;
        }

        public Trip Trip
        {
            get => _trip;
            init => _trip = value;
        }

        public IReadOnlyList<ItineraryLeg> Plans
        {
            get => _plans;
            init => _plans = value;
        }

        public IReadOnlyDictionary<string, Place> Places
        {
            get => _places;
            init => _places = value;
        }

        /// <summary>
        /// Only the reference is fixed after construction; being a List, its rows can still be
        /// added or removed.
        /// </summary>
        public List<LegService> Rows
        {
            get => _rows;
            init => _rows = value;
        }

        public IReadOnlySet<Guid>? WeatherCarLegs
        {
            get => _weatherCarLegs;
            init => _weatherCarLegs = value;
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
