/*
 * Configures the save database's market ledgers, weather window, event slots, weekly reports,
 * operator overnights, trip legs, client agendas and projects, firms, world singletons, the model
 * census and the aircraft, ledger and flight-log watch indexes. Each private method takes one
 * entity's builder; OnModelCreating hands it over by name, in its own order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.ModelScans;
using BelveRo.Core.News;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class SaveDbContext
{
    private void MarketRegionConfig(EntityTypeBuilder<MarketRegion> e)
    {
        // The 64-character RegionId appears again on events, demand totals, agenda entries and
        // firms; SQLite does not enforce declared lengths, so these sizes shape the column
        // type and any other provider's checks rather than trimming values.
        e.Property(x => x.RegionId).HasMaxLength(64);
        // Being unique, a second region row with an existing RegionId fails at SaveChanges
        // rather than creating a parallel region.
        e.HasIndex(x => x.RegionId).IsUnique();
    }

    private void MarketEventConfig(EntityTypeBuilder<MarketEvent> e)
    {
        // The database assigns Id on insert, so a new event's Id stays at its default until
        // SaveChanges returns.
        e.Property(x => x.Id).ValueGeneratedOnAdd();
        e.Property(x => x.RegionId).HasMaxLength(64);
        e.HasIndex(x => x.CreatedUtc);
    }

    private void MarketSnapshotConfig(EntityTypeBuilder<MarketSnapshot> e)
    {
        e.HasIndex(x => x.TakenUtc);
    }

    // The demand ledger. Outcome is a persisted string, not an enum column, so a cooled save stays readable
    // after a code drop. The key is day · region · class · source · outcome, which is what makes materialising
    // an absent bucket to 0 safe at display time and a same-day re-record a plain SaveChanges.
    private void MarketDayTotalConfig(EntityTypeBuilder<MarketDayTotal> e)
    {
        // The order of properties in the anonymous type sets the key column order, so the
        // key's own index serves "all buckets for one day" reads but not a lookup by region
        // alone.
        e.HasKey(x => new { x.Day, x.RegionId, x.Class, x.Source, x.Outcome });
        e.Property(x => x.RegionId).HasMaxLength(64);
        e.Property(x => x.Class).HasMaxLength(32);
        e.Property(x => x.Source).HasMaxLength(16);
        e.Property(x => x.Outcome).HasMaxLength(16);
    }

    // The take-up ledger, keyed day · moneyBand · priceBand · outcome. Outcome is persisted as a string,
    // not an enum column.
    private void MarketTakeUpTotalConfig(EntityTypeBuilder<MarketTakeUpTotal> e)
    {
        // Day leads here too, so a day's take-up rows across every money and price band come
        // back from one key range.
        e.HasKey(x => new { x.Day, x.MoneyBand, x.PriceBand, x.Outcome });
        e.Property(x => x.Outcome).HasMaxLength(16);
    }

    // The weather window. A disruption is current until it ends; the recent ones are just the rows whose
    // EndedUtc has passed, and stay so until pruning takes them.
    private void AirportDisruptionConfig(EntityTypeBuilder<AirportDisruption> e)
    {
        e.Property(x => x.AirportIcao).HasMaxLength(8);
        e.Property(x => x.Headline).HasMaxLength(160);
        e.Property(x => x.Cause).HasMaxLength(40);
        e.Property(x => x.Metar).HasMaxLength(512);
        e.Property(x => x.Source).HasMaxLength(8);
        e.Property(x => x.NotamId).HasMaxLength(16);
        // Derived on read, never stored.
        e.Ignore(x => x.IsOpen);
        e.Ignore(x => x.IsTfr);
        // The two reads that actually happen: "what is closed at this airport right now" and "what recently
        // reopened, for the ripple pass". Index both rather than leaving them as a scan on a season of rows.
        e.HasIndex(x => new { x.AirportIcao, x.EndedUtc });
        // A single-column index, so the ripple read can range over RippleUntilUtc without
        // naming an airport.
        e.HasIndex(x => x.RippleUntilUtc);
    }

    // Agreed present bookings. Indexed on (AirportIcao, Day) because that is the lookup that keeps an office agenda
    // honest as bookings are agreed over time --- "does this office already hold a toll on this day". Indexed on
    // TripId so clearing a leg's bookings on a re-commit or a stand move is a seek, not a scan of every agreed
    // booking at every operator.
    private void EventSlotConfig(EntityTypeBuilder<EventSlot> e)
    {
        e.Property(x => x.AirportIcao).HasMaxLength(8);
        // FboId is the owner the slot is keyed on.
        e.Property(x => x.FboId).HasMaxLength(64);
        e.Property(x => x.EventId).HasMaxLength(200);
        e.HasIndex(x => new { x.AirportIcao, x.Day });
        e.HasIndex(x => x.TripId);
    }

    // Keyed on the week it reports, since a week has exactly one report by construction. AtUtc indexed for the
    // Home screen's "newest first" read.
    private void WeeklyReportConfig(EntityTypeBuilder<WeeklyReport> e)
    {
        // With the string Week as the primary key, adding a second report for a week already
        // saved fails on the key, so replacing a report means updating the existing row.
        e.HasKey(x => x.Week);
        e.Property(x => x.Week).HasMaxLength(16);
        e.Property(x => x.Title).HasMaxLength(200);
        e.HasIndex(x => x.AtUtc);
    }

    // An operator's overnight location per in-game day. Indexed on (FboId, Day) because every board read
    // asks "where is this operator tonight?", and on Day alone for the cooling ripple that walks forward from a
    // changed day.
    private void FboArrivalDayConfig(EntityTypeBuilder<FboArrivalDay> e)
    {
        e.Property(x => x.FboId).HasMaxLength(64);
        e.Property(x => x.AirportIcao).HasMaxLength(8);
        // The uniqueness is what enforces one overnight location per operator per day:
        // inserting a second row for the same FboId and Day fails instead of leaving two
        // answers to the board read.
        e.HasIndex(x => new { x.FboId, x.Day }).IsUnique();
        e.HasIndex(x => x.Day);
    }

    private void TripLegConfig(EntityTypeBuilder<TripLeg> e)
    {
        // A leg carries only the matched flight log's key, not the document itself.
        e.HasOne(x => x.FlightLog).WithMany().HasForeignKey(x => x.FlightLogId);
        e.Property(x => x.ArrivalFboId).HasMaxLength(64);
        e.Property(x => x.ArrivalStandJson).HasMaxLength(512);
    }

    private void ClientAgendaEntryConfig(EntityTypeBuilder<ClientAgendaEntry> e)
    {
        e.Property(x => x.RegionId).HasMaxLength(64);
        e.Property(x => x.Key).HasMaxLength(128);
        e.Property(x => x.Title).HasMaxLength(256);
        e.Property(x => x.OriginIcao).HasMaxLength(8);
        e.Property(x => x.PlaceIcao).HasMaxLength(8);
        e.Property(x => x.EventId).HasMaxLength(128);
        e.Property(x => x.FirmDateKey).HasMaxLength(96);
        // FirmDateKey is indexed alone, so an entry can be found by that key without knowing
        // its region or client.
        e.HasIndex(x => x.FirmDateKey);
        // ProjectId's key makes the project's two reads cheap: its agenda --- what clearing the project's demand
        // deletes --- and the progress read that checks whether any entry is already underway.
        e.HasIndex(x => x.ProjectId);
        // Region and status are matched by equality and PostAtUtc is then read in order, which
        // suits "posted entries of this status in this region, by posting time".
        e.HasIndex(x => new { x.RegionId, x.Status, x.PostAtUtc });
        // Gives a client's entries in StartUtc order, so a client's agenda comes from one
        // index range.
        e.HasIndex(x => new { x.ClientId, x.StartUtc });
    }

    // A whole ask. Deleting the client deletes its projects.
    private void ClientProjectConfig(EntityTypeBuilder<ClientProject> e)
    {
        e.Property(x => x.Kind).HasMaxLength(32);
        e.Property(x => x.Title).HasMaxLength(200);
        e.Property(x => x.PlaceIcao).HasMaxLength(8);
        e.Property(x => x.PlaceName).HasMaxLength(128);
        // HasOne<Client>() names no navigation on either side, so the link exists only through
        // ClientId; the cascade also goes into the schema's foreign key, so the database
        // removes the projects even when they are not tracked.
        e.HasOne<Client>().WithMany().HasForeignKey(x => x.ClientId).OnDelete(DeleteBehavior.Cascade);
        e.HasIndex(x => new { x.ClientId, x.Status });
        // Status leads and EndUtc follows, so a sweep can find projects of one status whose
        // end time has passed.
        e.HasIndex(x => new { x.Status, x.EndUtc });
    }

    private void FirmConfig(EntityTypeBuilder<Firm> e)
    {
        e.Property(x => x.Name).HasMaxLength(128);
        e.Property(x => x.RegionId).HasMaxLength(64);
        e.Property(x => x.Industry).HasMaxLength(64);
        e.Property(x => x.HqIcao).HasMaxLength(8);
        e.Property(x => x.Offices).HasMaxLength(128);
        e.Property(x => x.AssistantName).HasMaxLength(96);
        e.Property(x => x.TakeoverParent).HasMaxLength(128);
        e.Property(x => x.ShuttleOfficeIcao).HasMaxLength(8);
        // Names are unique only within a region: two firms called the same thing may exist if
        // their RegionId differs, but a second one in the same region fails on insert.
        e.HasIndex(x => new { x.RegionId, x.Name }).IsUnique();
        e.HasIndex(x => x.NetworkId);
        e.HasIndex(x => x.PreferredCompanyId);
        e.HasIndex(x => x.ShuttleOfficeIcao);
        // On insert EF Core leaves out a Health still at its CLR default of null, so the
        // database fills in "Steady"; a firm's Health is never stored null through a plain
        // Add.
        e.Property(x => x.Health).HasMaxLength(16).HasDefaultValue("Steady");
        e.HasIndex(x => x.ParentFirmId);
        // Region first, so "firms in this region by FoldedUtc" is one range read.
        e.HasIndex(x => new { x.RegionId, x.FoldedUtc });
        e.HasIndex(x => x.DealSignsUtc);
    }

    // World singletons: a single-row table whose key is never generated.
    private void WorldSecretRowConfig(EntityTypeBuilder<WorldSecretRow> e)
    {
        e.HasKey(x => x.Id);
        // The inserting code must set Id itself, and because the single row always reuses the
        // same Id, a second insert fails on the key instead of adding a row.
        e.Property(x => x.Id).ValueGeneratedNever();
    }

    private void WorldSecretRowLateConfig(EntityTypeBuilder<WorldSecretRow> e)
    {
        e.HasKey(x => x.Id);
        e.Property(x => x.Id).ValueGeneratedNever();
    }

    // The model census. The indexes cover the reads that exist: the committee's pending queue,
    // "is this title already answered" (TitleKey), and an account or company's past submissions. ModelKey is
    // indexed because the census join --- "how many firms named this package" --- is a GROUP BY over it.
    private void ModelSubmissionConfig(EntityTypeBuilder<ModelSubmission> e)
    {
        e.Property(x => x.CompanyName).HasMaxLength(100);
        e.Property(x => x.AppVersion).HasMaxLength(64);
        e.Property(x => x.Title).HasMaxLength(256);
        e.Property(x => x.ModelKey).HasMaxLength(800);
        e.Property(x => x.PackageKey).HasMaxLength(520);
        e.Property(x => x.TitleKey).HasMaxLength(256);
        e.Property(x => x.Designator).HasMaxLength(32);
        e.Property(x => x.ClaimedTypeName).HasMaxLength(100);
        e.Property(x => x.Note).HasMaxLength(1000);
        e.Property(x => x.ReviewedBy).HasMaxLength(200);
        e.Property(x => x.ReviewNote).HasMaxLength(1000);
        e.Property(x => x.DecidedTypeName).HasMaxLength(100);
        // Status leads, so the pending queue comes out in CreatedUtc order without a separate
        // sort.
        e.HasIndex(x => new { x.Status, x.CreatedUtc });
        // Company-scoped and account-scoped histories each get their own index because neither
        // column can serve as a prefix for the other.
        e.HasIndex(x => new { x.CompanyId, x.CreatedUtc });
        e.HasIndex(x => new { x.AccountId, x.CreatedUtc });
        e.HasIndex(x => x.ModelKey);
        e.HasIndex(x => x.TitleKey);
    }

    // The committee's read of a title, looked up by (By, Value).
    private void SimModelAliasConfig(EntityTypeBuilder<SimModelAlias> e)
    {
        e.Property(x => x.Value).HasMaxLength(800);
        e.Property(x => x.TypeName).HasMaxLength(100);
        e.Property(x => x.Title).HasMaxLength(256);
        e.Property(x => x.ModelName).HasMaxLength(200);
        e.Property(x => x.CreatedBy).HasMaxLength(200);
        e.Property(x => x.RemovedBy).HasMaxLength(200);
        e.Property(x => x.Note).HasMaxLength(1000);
        // By is the leading column, so a lookup must supply By to use this index; Value alone
        // falls back to a scan.
        e.HasIndex(x => new { x.By, x.Value });
    }

    // Type additions, indexed on TypeName for the reads that look a type up.
    private void TypeAdditionConfig(EntityTypeBuilder<TypeAddition> e)
    {
        e.Property(x => x.TypeName).HasMaxLength(100);
        e.Property(x => x.TypeRating).HasMaxLength(32);
        e.Property(x => x.ModelName).HasMaxLength(200);
        e.Property(x => x.CreatedBy).HasMaxLength(200);
        e.Property(x => x.RemovedBy).HasMaxLength(200);
        // Not unique, so a type can have several addition rows, told apart by their removal
        // fields rather than by the index.
        e.HasIndex(x => x.TypeName);
    }

    // The fill channel. No database unique: a re-ask is separated by RemovedUtc, not a delete. The index
    // is what the committee read and the sweeps filter by.
    private void TypeFigureFillConfig(EntityTypeBuilder<TypeFigureFill> e)
    {
        e.Property(x => x.TypeName).HasMaxLength(100);
        e.Property(x => x.Mark).HasMaxLength(300);
        e.Property(x => x.CreatedBy).HasMaxLength(200);
        e.Property(x => x.RemovedBy).HasMaxLength(200);
        e.HasIndex(x => x.TypeName);
    }

    private void AircraftConfig(EntityTypeBuilder<Aircraft> e)
    {
        // The watches' small sets: the sweep and the weekly refresh pull only the entitled few.
        e.HasIndex(x => x.DeliveryDueUtc).HasFilter("\"DeliveryDueUtc\" IS NOT NULL");
        // The key is RentedOutUntilUtc but only rows with RentedOutTo set are included; SQLite
        // uses a partial index only when the query's WHERE clause implies that filter, so a
        // read must test RentedOutTo IS NOT NULL to benefit.
        e.HasIndex(x => x.RentedOutUntilUtc).HasFilter("\"RentedOutTo\" IS NOT NULL");
        // A listed frame is rare; the overnight repricing asks only for those.
        e.HasIndex(x => x.RentOutHourlyRate).HasFilter("\"RentOutHourlyRate\" IS NOT NULL");
        // The write-off's readers: the rosters and counts skip these.
        e.HasIndex(x => x.DeletedUtc).HasFilter("\"DeletedUtc\" IS NOT NULL");
    }

    private void LedgerEntryConfig(EntityTypeBuilder<LedgerEntry> e)
    {
        e.HasIndex(x => new { x.CompanyId, x.OccurredUtc });
        // A second company-led index so a trip's entries for one company are found by equality
        // on both columns rather than by date.
        e.HasIndex(x => new { x.CompanyId, x.TripId });
        e.Property(x => x.Description).HasMaxLength(200);
    }

    private void FlightLogConfig(EntityTypeBuilder<FlightLog> e)
    {
        // The match reads these per matched trip, once per settlement --- index what the lookups filter on.
        e.HasIndex(x => x.RecordingFile);
        // Gives a company's logs in BlockOutUtc order, for example the logs of one company
        // inside a block-time window.
        e.HasIndex(x => new { x.CompanyId, x.BlockOutUtc });
        e.Property(x => x.ShareId).HasMaxLength(16);
        // SQLite's unique index treats nulls as distinct, so logs without a ShareId do not
        // collide; only two equal non-null values fail.
        e.HasIndex(x => x.ShareId).IsUnique();
    }
}
