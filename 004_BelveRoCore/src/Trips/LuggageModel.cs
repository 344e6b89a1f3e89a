/*
 * Names how luggage fits an aircraft and the haul length it is sized for.
 */
namespace BelveRo.Core.Trips;

public enum LuggageFit { NotChecked, Fits, Tight, Over, NeverFits }

public enum LuggageHaul { Domestic, Regional, Intercontinental }
