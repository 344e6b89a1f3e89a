/*
 * Declares the three CardPlay values with implicit numbering from zero.
 */
namespace BelveRo.Core.Clients;

public enum CardPlay
{
    OfferTrip,
    Introduction,
    Vouch,
}
