/*
 * Declares the save database's secondary indexes for crew, hangar rentals, handling contracts and
 * client contacts, as one part of the partial SaveDbContext. They take effect only once
 * OnModelCreating hands each method its entity builder.
 */
using BelveRo.Core.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace BelveRo.Data;

/// <summary>The save-scoped half of the split database (the world half is
/// <see cref="WorldDbContext"/>).</summary>
public sealed partial class SaveDbContext : DbContext
{
    private static void CrewMemberLateConfig(EntityTypeBuilder<CrewMember> e)
    {
        // Each filtered index on a nullable timestamp holds only the crew rows where that time
        // is set, so the index stays limited to crew with that event pending.
        e.HasIndex(x => x.NextPayUtc).HasFilter("\"NextPayUtc\" IS NOT NULL");
        e.HasIndex(x => new { x.Contract, x.Status });
        e.HasIndex(x => x.PayHeldUntilUtc).HasFilter("\"PayHeldUntilUtc\" IS NOT NULL");
        e.HasIndex(x => x.ArrivesUtc).HasFilter("\"ArrivesUtc\" IS NOT NULL");
        e.HasIndex(x => x.NightsAwayFromUtc).HasFilter("\"NightsAwayFromUtc\" IS NOT NULL");
        // Only rows whose Handling equals 0 enter this index.
        e.HasIndex(x => x.Handling).HasFilter("\"Handling\" = 0");
        // Named explicitly; the index covers CompanyId only for crew whose Role is null.
        e.HasIndex(x => x.CompanyId, "IX_Crew_CompanyId_NoRole").HasFilter("\"Role\" IS NULL");
        e.HasIndex(x => x.LeavesUtc).HasFilter("\"LeavesUtc\" IS NOT NULL");
    }

    private static void HangarRentalLateConfig(EntityTypeBuilder<HangarRental> e)
    {
        // Kind first, then NextPayUtc, restricted to rentals not yet ended; the next index
        // keeps an unfiltered Kind/EndedUtc pair that includes ended rentals.
        e.HasIndex(x => new { x.Kind, x.NextPayUtc }).HasFilter("\"EndedUtc\" IS NULL");
        e.HasIndex(x => new { x.Kind, x.EndedUtc });
    }

    private static void FboContractLateConfig(EntityTypeBuilder<FboContract> e)
    {
        e.HasIndex(x => x.Status);
        e.HasIndex(x => x.OfferedUtc).HasFilter("\"OfferedUtc\" IS NOT NULL");
    }

    private static void ClientContactConfig(EntityTypeBuilder<ClientContact> e)
    {
        // The key is ReplyUtc but the filter tests Reply, so only contacts without a reply are
        // indexed.
        e.HasIndex(x => x.ReplyUtc).HasFilter("\"Reply\" IS NULL");
        e.HasIndex(x => x.Kind, "IX_ClientContacts_Kind_Unjudged").HasFilter("\"Result\" IS NULL");
    }
}
