/*
 * Adds save-time rules and model setup to the game's save context. Both save paths first call
 * OwnerBill's mirroring step. PrepareSave then runs one change scan and switches automatic
 * detection off. It refuses edits to client history, clears fuel orders and parking left at
 * another airport, and stamps row times, all before the base save writes everything; the caller's
 * detection setting is restored afterwards. The Configure methods set column lengths, indexes and
 * per-company query filters for each entity type. Every company filter reads ScopeCompanyId, so a
 * context with no scope sees all companies.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;

namespace BelveRo.Data;

public sealed partial class SaveDbContext : DbContext
{
    /// <inheritdoc />
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Runs before PrepareSave so that anything it adds or changes is caught by the single
        // change scan and then passes through the history, fuel and time rules.
        OwnerBill.MirrorPending(this);

        // The caller's AutoDetectChangesEnabled value is kept before PrepareSave switches it off,
        // so it can be put back once the base save is done.
        var autoDetect = ChangeTracker.AutoDetectChangesEnabled;
        try
        {
            PrepareSave();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }
        finally
        {
            // Puts back the caller's setting whether the save returns or throws, so the context
            // doesn't stay with detection off after a refused or failed write.
            ChangeTracker.AutoDetectChangesEnabled = autoDetect;
        }
    }

    /// <inheritdoc />
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // The async path keeps the same order as the synchronous one: mirror first, then prepare,
        // then the base save.
        await OwnerBill.MirrorPendingAsync(this, cancellationToken);

        var autoDetect = ChangeTracker.AutoDetectChangesEnabled;
        try
        {
            PrepareSave();
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
        finally
        {
            ChangeTracker.AutoDetectChangesEnabled = autoDetect;
        }
    }

    /// <summary>
    /// The history check runs first, so a refused save throws before any aircraft column or
    /// timestamp is touched.
    /// </summary>
    private void PrepareSave()
    {
        var autoDetect = ChangeTracker.AutoDetectChangesEnabled;
        if (autoDetect)
        {
            // Detect once up front; the steps below and the save itself then run without repeated scans of the tracked rows.
            ChangeTracker.DetectChanges();
        }

        // With detection off, ChangeTracker.Entries doesn't rescan on each call. The steps below
        // write through entry.Property(...).CurrentValue, which marks each property modified
        // without needing another scan.
        ChangeTracker.AutoDetectChangesEnabled = false;
        RefuseHistoryChanges();
        DropStrandedFuelOrders();
        StampTimes();
    }

    /// <summary>
    /// Only Added and Unchanged history rows pass. A single Modified or Deleted row fails the whole
    /// save before anything is written, and the message names its Id and whether it was a change or
    /// a deletion.
    /// </summary>
    private void RefuseHistoryChanges()
    {
        foreach (var entry in ChangeTracker.Entries<ClientHistory>())
        {
            if (entry.State is EntityState.Deleted or EntityState.Modified)
            {
                throw new InvalidOperationException(
                    $"A client's history is only ever added to: row {entry.Entity.Id} can't be {(entry.State == EntityState.Deleted ? "deleted" : "changed")}.");
            }
        }
    }

    private void StampTimes()
    {
        // One timestamp is taken for the whole save, so every row stamped together carries exactly
        // the same value.
        var now = _time.GetUtcNow().UtcDateTime;

        // Covers every tracked row whose type derives from Entity; Unchanged and Deleted rows keep
        // their times.
        foreach (var entry in ChangeTracker.Entries<Entity>())
        {
            if (entry.State == EntityState.Added)
            {
                // A row that already carries a creation time keeps it; one that arrives without a time gets now.
                if (entry.Entity.CreatedUtc == default)
                {
                    entry.Entity.CreatedUtc = now;
                }

                // Set directly on the entity because an Added row is inserted with all its current
                // values, so no modified flag is needed.
                entry.Entity.UpdatedUtc = now;
            }
            else if (entry.State == EntityState.Modified)
            {
                // Goes through the entry rather than the entity so UpdatedUtc is flagged modified
                // and included in the UPDATE even though detection is off.
                entry.Property(x => x.UpdatedUtc).CurrentValue = now;
            }
        }
    }

    /// <summary>
    /// Only aircraft already Modified in this save are checked, so a newly added or unchanged
    /// aircraft keeps its order and spot. The comparison is an exact string match. For example, an
    /// order at "EGLL" with LocationIcao "EGKK" clears the FBO id and airport and sets gallons to
    /// 0; a null LocationIcao also counts as elsewhere.
    /// </summary>
    private void DropStrandedFuelOrders()
    {
        foreach (var entry in ChangeTracker.Entries<Aircraft>())
        {
            var aircraft = entry.Entity;

            if (entry.State == EntityState.Modified)
            {
                var ordered = aircraft.FuelOrderAirportIcao;
                if (ordered is not null && ordered != aircraft.LocationIcao)
                {
                    // A fuel order placed at an airport the aircraft has left no longer applies.
                    entry.Property(x => x.FuelOrderFboId).CurrentValue = null;
                    entry.Property(x => x.FuelOrderAirportIcao).CurrentValue = null;
                    entry.Property(x => x.FuelOrderGal).CurrentValue = 0;
                }
            }

            if (entry.State == EntityState.Modified)
            {
                // Parking follows the same rule. When ParkedAtIcao differs from LocationIcao, the
                // FBO, airport and StandJson are cleared together, so no half-released spot is
                // left behind.
                var parked = aircraft.ParkedAtIcao;
                if (parked is not null && parked != aircraft.LocationIcao)
                {
                    // A parking spot at an airport the aircraft has left is released, stand and all.
                    entry.Property(x => x.ParkedFboId).CurrentValue = null;
                    entry.Property(x => x.ParkedAtIcao).CurrentValue = null;
                    entry.Property(x => x.StandJson).CurrentValue = null;
                }
            }
        }
    }

    private void ConfigureLogo(EntityTypeBuilder<CompanyLogo> logo)
    {
        // A unique CompanyId allows at most one logo row per company.
        logo.HasIndex(x => x.CompanyId).IsUnique();
        logo.Property(x => x.Hash).HasMaxLength(16);

        // A scoped session sees only its own company's logo.
        logo.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureCompany(EntityTypeBuilder<Company> company)
    {
        // These lengths size the columns in the model; SQLite itself doesn't enforce declared text
        // lengths.
        company.Property(x => x.Name).HasMaxLength(100);
        company.Property(x => x.HomeBaseIcao).HasMaxLength(8);
        company.Property(x => x.LogoMark).HasMaxLength(24);
        company.Property(x => x.LogoInitials).HasMaxLength(3);
        company.Property(x => x.LookPrimary).HasMaxLength(7);
        company.Property(x => x.LookSecondary).HasMaxLength(7);
        company.Property(x => x.LogoFont).HasMaxLength(32);
        company.Property(x => x.LogoImageHash).HasMaxLength(16);
        company.Property(x => x.SimBriefIdentity).HasMaxLength(64);
        // Fleet aircraft link back to their company through Aircraft.CompanyId.
        company.HasMany(x => x.Fleet).WithOne().HasForeignKey(x => x.CompanyId);

        // Shadow key for the account that owns the company.
        company.Property<Guid?>(CompanyAccount);
        // A plain, non-unique index on the shadow key, so one account may own several companies.
        company.HasIndex(CompanyAccount);
        // Unique only among companies that have a code and aren't deleted. A deleted company's
        // code can be taken again, and any number of companies may have none.
        company.HasIndex(x => x.AirlineCode).IsUnique().HasDatabaseName("IX_Companies_ActiveAirlineCode").HasFilter("\"AirlineCode\" IS NOT NULL AND \"DeletedUtc\" IS NULL");

        // A scoped session sees only its own company; an unscoped one sees them all.
        company.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.Id == ScopeCompanyId);
    }

    private void ConfigureRelation(EntityTypeBuilder<ClientRelation> relation)
    {
        // At most one relation per company and client; a second insert for the same pair fails at
        // the database.
        relation.HasIndex(x => new { x.CompanyId, x.ClientId }).IsUnique();

        relation.HasIndex(x => new { x.CompanyId, x.Loyalty });
        relation.HasIndex(x => new { x.CompanyId, x.LastTripUtc });
        relation.HasIndex(x => x.ClientId);

        // Every type uses the same filter name, CompanyFilter, so a query can drop the company
        // scope by that name alone. ScopeCompanyId is read from this context instance each time a
        // query runs.
        relation.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureRivalOffer(EntityTypeBuilder<RivalOffer> offer)
    {
        offer.Property(x => x.ClientName).HasMaxLength(128);
        offer.Property(x => x.OperatorName).HasMaxLength(128);

        offer.HasIndex(x => new { x.CompanyId, x.Status, x.ExpiresUtc });
        offer.HasIndex(x => new { x.ClientId, x.CreatedUtc });
        offer.HasIndex(x => new { x.FirmId, x.CreatedUtc });

        // A scoped session sees only the offers made against its own company.
        offer.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureUndercutPlay(EntityTypeBuilder<UndercutPlay> play)
    {
        play.Property(x => x.OperatorName).HasMaxLength(128);
        play.Property(x => x.Summary).HasMaxLength(200);

        play.HasIndex(x => new { x.CompanyId, x.Status, x.DecidesUtc });
        play.HasIndex(x => new { x.ClientId, x.CreatedUtc });
        play.HasIndex(x => new { x.OperatorId, x.ResolvedUtc });

        // A scoped session sees only the plays against its own company.
        play.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureOperatorRelation(EntityTypeBuilder<OperatorRelation> relation)
    {
        relation.HasIndex(x => new { x.CompanyId, x.OperatorId }).IsUnique();
        relation.HasIndex(x => x.OperatorId);
        relation.HasIndex(x => new { x.Standing, x.ScoreUtc });

        relation.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureOperatorRelationEvent(EntityTypeBuilder<OperatorRelationEvent> evt)
    {
        // Kind and RefId are key columns of the unique index below. SQLite treats NULLs as
        // distinct in a unique index, so rows with a null key column aren't held to one each.
        evt.Property(x => x.Kind).HasMaxLength(40);
        evt.Property(x => x.RefId).HasMaxLength(64);
        evt.Property(x => x.Line).HasMaxLength(240);

        // The same event for the same reference is recorded only once.
        evt.HasIndex(x => new { x.CompanyId, x.OperatorId, x.Kind, x.RefId }).IsUnique();

        evt.HasIndex(x => new { x.CompanyId, x.OperatorId, x.AtUtc });
        evt.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureOperatorDeal(EntityTypeBuilder<OperatorDeal> deal)
    {
        deal.Property(x => x.OperatorName).HasMaxLength(128);
        deal.Property(x => x.RegionId).HasMaxLength(64);
        deal.Property(x => x.Note).HasMaxLength(400);
        deal.HasIndex(x => new { x.Status, x.AnswerDueUtc });
        deal.HasIndex(x => new { x.Status, x.ClosesUtc });
        deal.HasIndex(x => new { x.OperatorId, x.Status });
        deal.HasIndex(x => new { x.CompanyId, x.Status });
        deal.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigurePassOnOffer(EntityTypeBuilder<PassOnOffer> pass)
    {
        pass.Property(x => x.OperatorName).HasMaxLength(128);
        // One pass-on offer per trip and company; a second for the same pair fails on insert.
        pass.HasIndex(x => new { x.TripId, x.CompanyId }).IsUnique();
        pass.HasIndex(x => new { x.Status, x.ExpiresUtc });
        pass.HasIndex(x => new { x.CompanyId, x.Status });
        pass.HasIndex(x => new { x.CompanyId, x.ClientId, x.HoldUntilUtc });
        pass.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureTimeAgreement(EntityTypeBuilder<TimeAgreement> agreement)
    {
        agreement.Property(x => x.Kind).HasMaxLength(16);
        agreement.Property(x => x.Concession).HasMaxLength(16);
        agreement.HasIndex(x => new { x.ClientId, x.CompanyId, x.CreatedUtc });
        agreement.HasIndex(x => x.TripId);
        agreement.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigurePositioningPlan(EntityTypeBuilder<PositioningPlan> plan)
    {
        plan.Property(x => x.Registration).HasMaxLength(12);
        plan.Property(x => x.FromIcao).HasMaxLength(8);
        plan.Property(x => x.ToIcao).HasMaxLength(8);
        plan.Property(x => x.Status).HasMaxLength(16);
        plan.Property(x => x.Note).HasMaxLength(300);

        plan.HasIndex(x => new { x.CompanyId, x.Status, x.PlannedUtc });

        plan.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureAircraft(EntityTypeBuilder<Aircraft> aircraft)
    {
        aircraft.Property(x => x.Registration).HasMaxLength(12);
        aircraft.Property(x => x.LocationIcao).HasMaxLength(8);
        aircraft.Property(x => x.FuelOrderFboId).HasMaxLength(64);
        aircraft.Property(x => x.FuelOrderAirportIcao).HasMaxLength(8);
        aircraft.Property(x => x.ParkedFboId).HasMaxLength(64);
        aircraft.Property(x => x.ParkedAtIcao).HasMaxLength(8);
        aircraft.Property(x => x.StandJson).HasMaxLength(512);
        // EF leaves this column out of an insert when the property holds its CLR default, so the
        // database fills in Never.
        aircraft.Property(x => x.HangarOvernight).HasDefaultValue(HangarOvernight.Never);
        aircraft.Property(x => x.RentedOutTo).HasMaxLength(128);

        // Only rows that have a ManagedForClientId are indexed.
        aircraft.HasIndex(x => x.ManagedForClientId).HasFilter("\"ManagedForClientId\" IS NOT NULL");

        // A registration is unique among the live airframes that aren't rentals, and each live rental points at a different source airframe.
        aircraft.HasIndex(x => x.Registration).IsUnique().HasFilter("\"DeletedUtc\" IS NULL AND \"RentedFromAircraftId\" IS NULL");
        // Both indexes skip deleted rows. A deleted rental doesn't stop the same source airframe
        // being rented again, and a deleted airframe frees its registration for reuse.
        aircraft.HasIndex(x => x.RentedFromAircraftId).IsUnique().HasFilter("\"DeletedUtc\" IS NULL AND \"RentedFromAircraftId\" IS NOT NULL");

        // The two named aircraft filters apply together, so a row must be undeleted and in scope;
        // either can be ignored by its name while the other stays.
        aircraft.HasQueryFilter(DeletedFilter, x => x.DeletedUtc == null);

        // A scoped session sees only its own company's airframes.
        aircraft.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);

        // With Restrict, deleting an aircraft type that airframes still reference fails rather
        // than removing or orphaning them.
        aircraft.HasOne(x => x.Type).WithMany().HasForeignKey(x => x.AircraftTypeId).OnDelete(DeleteBehavior.Restrict);
    }
}
