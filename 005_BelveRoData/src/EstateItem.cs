/*
 * Pairs an operator aircraft and its type with a price.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed record EstateItem(OperatorAircraft Craft, AircraftType Type, decimal Price);
