namespace BelveRo.Data;

/// <summary>The standings the sim keeps with a company: how it is thought of at Lannetro and at each other company. A company's own is stored; any other Operator's is
/// derived at read on the host - the stored column lies, since it keeps falling while the company is active - and the REST layer joins neither warm nor mirrors.</summary>
public interface IReputationService
{
    /// <summary>What one Operator's name was worth at one company, and whether that company thought of it well (server-only, ReadOnly).</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<ReputationState?> StateAsync(CancellationToken ct = default);
}
