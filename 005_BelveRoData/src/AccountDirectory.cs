namespace BelveRo.Data;

/// <summary>
/// How we learn, inside the Data layer, which account a company belongs to -
/// and whether that company is an admin account's company at all.
/// </summary>
public abstract class AccountDirectory
{
    /// <summary>
    /// Is this service company an ADMIN account's company.
    /// </summary>
    public abstract Task<bool> IsAdminAsync(Guid companyId, CancellationToken ct = default);

    /// <summary>
    /// The account a company belongs to, or null for the public pool / no account
    /// at all.
    /// </summary>
    public abstract Task<Guid?> AccountOfAsync(Guid companyId, CancellationToken ct = default);
}
