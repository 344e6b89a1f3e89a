/*
 * Names the sections a financial statement groups its lines into.
 */
namespace BelveRo.Core.Reports;

public enum StatementSection
{
    Revenue, OperatingCost, FinancingCost, PassThrough, Investing, Financing
}
