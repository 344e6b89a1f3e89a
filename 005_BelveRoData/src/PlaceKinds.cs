/*
 * Five lowercase place-kind names; being const, their values compile into callers.
 */
namespace BelveRo.Data;

public static class PlaceKinds
{
 public const string Airport = "airport";
 public const string City = "city";
 public const string Nearby = "nearby";
 public const string Region = "region";
 public const string Country = "country";
}
