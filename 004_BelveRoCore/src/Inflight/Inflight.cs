/*
 * Gives the states of an in-flight action and which cabin service is served.
 */
namespace BelveRo.Core.Inflight;

public enum ActionState { Available, Ongoing, Concluded, Inactive }

public enum InflightServing { None, Drinks, Meal }
