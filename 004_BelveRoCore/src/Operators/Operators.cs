/*
 * Describes other operators' health, style and standing toward the player, and what their aircraft
 * are doing on the ramp. Also names pass-on offers by reason, status and turn order.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Market;
using BelveRo.Core.Reputation;

namespace BelveRo.Core.Operators;

public enum OperatorHealth { Steady, Growing, Struggling, InTheRed }

public enum OperatorStyle { Standard, Budget, Premium }

public enum RelationStanding { Neutral, Partner, Rival }

public enum RampWhat { Parked, Due, Landed, Leaving, Left, Flying }

public enum PassOnReason { Aircraft, Crew, DoubleBooked }

public enum PassOnStatus { Open, Accepted, Declined, Lapsed, Gone }

public enum PassOnTurn { First, AfterPartners, Never }
