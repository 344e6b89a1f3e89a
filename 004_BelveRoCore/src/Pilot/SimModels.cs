/*
 * Turns MSFS 2024 edition text into a SimModel and back into a display name. Parse accepts only
 * the exact labels once trimmed, so matching is case-sensitive. Named builds the heading, and
 * IsFlyable decides whether a model name is appended.
 */
namespace BelveRo.Core.Pilot;

/// <summary>
/// The MSFS 2024 version a type is flown in.
/// </summary>
public static class SimModels
{
    /// <summary>
    /// This depends on the enum's order: it is true for Native and for every member whose value is
    /// at or below it.
    /// </summary>
    public static bool IsNative(this SimModel model) => model is <= SimModel.Native;

    public static bool IsFlyable(this SimModel model) => model != SimModel.None;

    /// <summary>
    /// Blank or whitespace-only text becomes None. Any other unlisted text, including a different
    /// casing, throws FormatException.
    /// </summary>
    public static SimModel Parse(string text) => text.Trim() switch
    {
        "Standard" => SimModel.Standard,
        "Native" => SimModel.Native,
        "Deluxe" => SimModel.Deluxe,
        "Premium Deluxe" => SimModel.PremiumDeluxe,
        "Aviator" => SimModel.Aviator,
        "Add-on" => SimModel.AddOn,
        "" => SimModel.None,
        var other => throw new FormatException($"Msfs2024 is Standard, Native, Deluxe, Premium Deluxe, Aviator, Add-on or blank, not \"{other}\"."),
    };

    /// <summary>
    /// "MSFS 2024 Deluxe: Citation Mustang" and so on. No sim model and an unknown one
    /// get no name after them.
    /// </summary>
    public static string Named(this SimModel model, string? name)
    {
        // Unknown is not listed, so it falls to the empty label.
        var label = model switch
        {
            SimModel.Standard => "MSFS 2024 Standard",
            SimModel.Native => "MSFS 2024",
            SimModel.Deluxe => "MSFS 2024 Deluxe",
            SimModel.PremiumDeluxe => "MSFS 2024 Premium Deluxe",
            SimModel.Aviator => "MSFS 2024 Aviator",
            SimModel.AddOn => "Add-on",
            SimModel.None => "No sim model",
            _ => ""
        };

        // For example, Deluxe with "Citation Mustang" gives "MSFS 2024 Deluxe: Citation Mustang".
        // None gives "No sim model" and Unknown gives "", whatever the name.
        return !model.IsFlyable() || model == SimModel.Unknown || string.IsNullOrEmpty(name)
            ? label
            : $"{label}: {name}";
    }
}
