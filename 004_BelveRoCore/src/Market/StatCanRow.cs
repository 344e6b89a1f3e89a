namespace BelveRo.Core.Market;

/// <summary>
/// Movement count for one airport, month and operation.
/// </summary>
public sealed record StatCanRow(
    string Airport, 
    string Month,
    string Operation, 
    double Movements
);
