using BelveRo.Core.Domain;

namespace BelveRo.Core.Contracts;

/// <summary>A contract's ledger draft: the contract row and one entry per occurrence.</summary>
public sealed record ContractDraft(Contract Contract, IReadOnlyList<ContractOccurrence> Occurrences);
