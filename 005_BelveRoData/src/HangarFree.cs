/*
 * Keeps the strings Contract and OwnFbo in one place so callers compare against the same text.
 */
namespace BelveRo.Data;

public static class HangarFree
{
    public const string Contract = "Contract";
    public const string OwnFbo = "OwnFbo";
}
