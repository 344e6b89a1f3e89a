/*
 * Holds settings for optional client quirks. Each trait has a relative chance of being drawn,
 * multipliers on how ride angles move rapport, and flat or early-arrival tip rules. TraitTip
 * carries a tip amount and what the client says.
 */
namespace BelveRo.Core.Clients;
/// <summary>
/// Traits count toward world leans only when Enabled is set and at least one trait is listed.
/// </summary>
public sealed class ClientTraitOptions {
  public const string SectionName = "ClientTraits";
  public bool Enabled { get; set; }
  /// <summary>
  /// Read as the expected share of a third trait, so 50 means an average of 2.5 traits per client.
  /// </summary>
  public double ThirdTraitPercent { get; set; }
  public double MaxTipPercent { get; set; } = 15;
  public List<ClientTrait> Traits { get; set; } = new();
}
public sealed class ClientTrait {
  public string Key { get; set; } = "";
  public string Name { get; set; } = "";
  public string Effect { get; set; } = "";               // the client's words, in plain English
  /// <summary>
  /// Traits with a share of zero or less are left out of world-lean averaging.
  /// </summary>
  public double Share { get; set; } = 1;                 // relative chance, like archetype weights
  public string Counted { get; set; } = "";              // plain-English: when a trip makes this client's day
  public double Ride { get; set; } = 1;                  // multiplier on ride quality's rapport effect
  public double Bank { get; set; } = 1;                  // multiplier on the bank angle
  public double HighG { get; set; } = 1;                 // multiplier on the high-g angle
  public double Pitch { get; set; } = 1;                 // multiplier on the pitch angle and the motion pain
  public double CabinRate { get; set; } = 1;             // multiplier on the per-kg lift response
  public double Landing { get; set; } = 1;               // multiplier on the landing angle
  public double Service { get; set; } = 1;               // multiplier on the service angle
  public double TipPercent { get; set; }                 // flat tip, percent of fare
  public double TipPercentPerMinuteSaved { get; set; }   // per early minute
  public double MaxMinutesTipPercent { get; set; }       // optional per early minute cap
  public double TipAtShown { get; set; } = 5;            // the rating a tip answers to
  public string TipWords { get; set; } = "";             // what they say when they tip
}
public sealed record TraitTip(decimal Amount,string Words);
