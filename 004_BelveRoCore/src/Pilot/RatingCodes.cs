/*
 * Maps the three rating codes to wording. Describe gives heading form and Phrase gives lowercase
 * sentence form. An unknown code reads "X type rating" in both, with its case kept.
 */
namespace BelveRo.Core.Pilot;

/// <summary>
/// The type rating codes and how they read as words.
/// </summary>
public static class RatingCodes
{
    public const string SingleEnginePiston = "SEP";
    /// <summary>
    /// In both wordings this code reads as a turboprop, not a turbine.
    /// </summary>
    public const string SingleEngineTurbine = "SET";
    /// <summary>
    /// For example, Phrase("ME") gives "multi-engine rating", while Phrase("JET") gives "JET type
    /// rating".
    /// </summary>
    public const string MultiEngine = "ME";

    /// <summary>"SEP" -> "Single-engine piston". A code it doesn't know passes through.</summary>
    public static string Describe(string code) => code switch
    {
        SingleEnginePiston => "Single-engine piston",
        SingleEngineTurbine => "Single-engine turboprop",
        MultiEngine => "Multi-engine",
        var other => $"{other} type rating"
    };

    /// <summary>True for the three class ratings (SEP, SET, ME).</summary>
    public static bool IsClass(string code) => code is SingleEnginePiston or SingleEngineTurbine or MultiEngine;

    /// <summary>"SEP" -> "single-engine piston rating". For a sentence, not a heading.</summary>
    public static string Phrase(string code) => IsClass(code)
        ? $"{Describe(code).ToLowerInvariant()} rating"
        : Describe(code);
}
