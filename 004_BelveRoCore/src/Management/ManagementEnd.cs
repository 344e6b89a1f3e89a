/*
 * Lists reasons a management agreement ended, with None as the zero member, the value held before
 * any end is set.
 */
namespace BelveRo.Core.Management;

public enum ManagementEnd
{
    None, OwnerMisses, OwnerLoyalty, OwnerSells, ByCompany, Crash, Closed, Fold,
    PreferredLost, Uncovered, OwnerGaveNotice
}
