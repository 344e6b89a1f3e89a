using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>One ledger entry with the net balance through it (oldest → newest).</summary>
public sealed record LedgerLine(LedgerEntry Entry, decimal Balance);
