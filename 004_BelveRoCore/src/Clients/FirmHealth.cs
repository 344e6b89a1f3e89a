namespace BelveRo.Core.Clients;

/// <summary>
/// The standing of a firm: growing, steady or struggling, with steady standing
/// in for a missing or unknown one.
/// </summary>
public static class FirmHealth
{
    /// <summary>A firm doing well.</summary>
    public const string Growing = "Growing";

    /// <summary>An ordinary firm.</summary>
    public const string Steady = "Steady";

    /// <summary>A firm in trouble.</summary>
    public const string Struggling = "Struggling";

    /// <summary>
    /// The standing an instance with a missing or unreadable one stands for.
    /// </summary>
    public static string Of(string? health) =>
        health is Growing or Struggling ? health : Steady;
}
