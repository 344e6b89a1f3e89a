/*
 * Builds the news kind, headline and key for a new management agreement. The key gives the
 * agreement id as 32 hex digits without hyphens.
 */
namespace BelveRo.Core.Management;

/// <summary>
/// The headline a management agreement can put out as news, with its kind and key.
/// </summary>
public static class ManagementNews
{
    public const string Kind = "management.won";

    public static string Headline(string company, string typeName) =>
        company + " now manages an owner's " + typeName;

    public static string Key(Guid agreementId) => $"management:{agreementId:N}";
}
