namespace BelveRo.Data;

/// <summary>Portal contracts section view-model.</summary>
public sealed record ContractsView(
    bool Enabled,
    IReadOnlyList<ContractView> Contracts,
    ContractTerms Terms);
