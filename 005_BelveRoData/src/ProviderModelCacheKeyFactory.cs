/*
 * Model-cache key factory that includes the provider, so each context type gets a separately built
 * model for each provider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BelveRo.Data;

/// <summary>
/// Keys the compiled model on the provider as well as the context type, so that a model built for
/// one provider is never handed to another.
/// </summary>
internal sealed class ProviderModelCacheKeyFactory : IModelCacheKeyFactory
{
    /// <summary>
    /// Tuples compare by value, so two keys match only when context type, provider name and
    /// design-time flag all agree.
    /// </summary>
    public object Create(DbContext context, bool designTime)
        => (context.GetType(), context.Database.ProviderName, designTime);
}
