/*
 * Each Configure method takes the entity builder for one save type and declares its column
 * lengths, indexes, unique keys and relations on it, sharing no state with the others. The Client
 * mapping is the most involved: it stores the profile and household objects as JSON text and adds
 * two virtual columns that SQLite evaluates from that JSON when the row is read. Across the file,
 * SQLite stores text without enforcing the declared maximum lengths.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;

namespace BelveRo.Data;

public sealed partial class SaveDbContext : DbContext
{
    void ConfigureOperator(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.Operator> e){
        e.Property(x=>x.Name).HasMaxLength(128);
        e.Property(x=>x.NameKey).HasMaxLength(64);
        // A unique NameKey means that saving a second operator with the same key fails at
        // SaveChanges, while Name itself may repeat.
        e.HasIndex(x=>x.NameKey).IsUnique();
        e.Property(x=>x.RegionId).HasMaxLength(64);
        e.Property(x=>x.HomeIcao).HasMaxLength(8);
        e.Property(x=>x.BaseFboId).HasMaxLength(64);
        e.HasIndex(x=>x.RegionId);
        e.HasIndex(x=>x.HomeIcao);

        // OperatorAircraft rows point back through OperatorId, but the aircraft type has no
        // navigation to its operator.
        e.HasMany(x=>x.Fleet).WithOne()
         .HasForeignKey(x=>x.OperatorId);}

    void ConfigureOperatorStation(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.OperatorStation> e){
        e.Property(x=>x.Icao).HasMaxLength(8);
        e.HasIndex(x=>x.OperatorId);
        e.HasIndex(x=>x.Icao);
    }

    void ConfigureOperatorFormerName(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.OperatorFormerName> e){
        e.Property(x=>x.Name).HasMaxLength(128);
        e.Property(x=>x.NameKey).HasMaxLength(64);
        e.Property(x=>x.RegionId).HasMaxLength(64);
        // Former names are indexed but not unique, so several operators can have held the same key
        // over time.
        e.HasIndex(x=>x.NameKey);
        e.HasIndex(x=>x.OperatorId);
    }

    void ConfigureOperatorAircraft(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.OperatorAircraft> e){
        e.Property(x=>x.TypeName).HasMaxLength(128);
        e.Property(x=>x.Registration).HasMaxLength(12);
        e.Property(x=>x.LocationIcao).HasMaxLength(8);
    }

    void ConfigureClient(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.Client> e){
        e.Property(x=>x.Name).HasMaxLength(128);
        e.Property(x=>x.Company).HasMaxLength(128);
        e.Property(x=>x.ArchetypeId).HasMaxLength(64);
        e.Property(x=>x.IntentPlaceIcao).HasMaxLength(8);
        e.Property(x=>x.RegionId).HasMaxLength(64);
        e.Property(x=>x.HomeIcao).HasMaxLength(8);
        e.Property(x=>x.CurrentIcao).HasMaxLength(8);
        e.HasIndex(x=>x.RegionId);
        e.HasIndex(x=>x.FirmId);
        e.HasIndex(x=>x.HomeIcao);
        // Serialization uses default options, so JSON keys follow the C# property names. A stored
        // JSON null deserializes to null and is replaced with an empty ClientProfile, so Profile
        // is never null after loading.
        e.Property(x=>x.Profile).HasConversion(
            p=>JsonSerializer.Serialize(p,(JsonSerializerOptions)null),
            s=>JsonSerializer.Deserialize<ClientProfile>(s,(JsonSerializerOptions)null)??new ClientProfile(),
            new ValueComparer<ClientProfile>((a,b)=>ReferenceEquals(a,b),p=>RuntimeHelpers.GetHashCode(p),p=>p));
        // Unlike Profile, a null Household stays null in both directions and is stored as a NULL
        // column, not as JSON.
        e.Property(x=>x.Household).HasConversion(
            h=>h==null?null:JsonSerializer.Serialize(h,(JsonSerializerOptions)null),
            s=>s==null?null:JsonSerializer.Deserialize<Household>(s,(JsonSerializerOptions)null),
            new ValueComparer<Household>((a,b)=>ReferenceEquals(a,b),
                h=>h==null?0:RuntimeHelpers.GetHashCode(h),h=>h));
        // The shadow property named by ClientIndustry is a virtual column, computed at read time
        // and never written. Renaming ClientProfile.Industry changes the JSON key, so this column
        // would then read NULL.
        e.Property<string>(ClientIndustry)
         .HasComputedColumnSql("json_extract(\"Profile\", '$.Industry')",stored:false);
        // The JSON path is case-sensitive and must match the serialized property name, here
        // States.
        e.Property<string>(ClientStates)
         .HasComputedColumnSql("json_extract(\"Profile\", '$.States')",stored:false);
    }

    void ConfigureTrip(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.Trip> e){
        e.HasIndex(x=>x.ContractId);
        e.HasIndex(x=>x.AgreementId);
        e.HasIndex(x=>x.RoadshowId);
        // The filter leaves rows with a NULL JetCardId out of the index, so it holds only trips
        // tied to a jet card.
        e.HasIndex(x=>x.JetCardId).HasFilter("\"JetCardId\" IS NOT NULL");
        e.HasIndex(x=>x.ManagementId).HasFilter("\"ManagementId\" IS NOT NULL");
        e.Property(x=>x.RegionId).HasMaxLength(64);
        e.Property(x=>x.TakenByOperatorName).HasMaxLength(128);
        e.Property(x=>x.ReferredByName).HasMaxLength(128);
        e.Property(x=>x.ColleagueOfName).HasMaxLength(160);
        e.Property(x=>x.AboardNames).HasMaxLength(200);
        e.Property(x=>x.WonFromName).HasMaxLength(128);
        e.Property(x=>x.ClientCancelReason).HasMaxLength(32);
        e.Property(x=>x.ClientCancelDue).HasMaxLength(32);
        // With ClientCancelsAtUtc first, this index serves range scans over cancellation times,
        // narrowed by Status.
        e.HasIndex(x=>new{x.ClientCancelsAtUtc,x.Status});
        e.Property(x=>x.FirstCallReason).HasMaxLength(256);
        e.HasIndex(x=>x.AgendaEntryId);
        // With Status leading, this index also serves Status-only lookups, but not lookups by
        // RegionId alone.
        e.HasIndex(x=>new{x.Status,x.RegionId});
        e.HasIndex(x=>x.EventId);
        e.HasIndex(x=>x.TakenUtc).HasFilter("\"TakenUtc\" IS NOT NULL");
        e.HasIndex(x=>x.AcceptedUtc).HasFilter("\"AcceptedUtc\" IS NOT NULL");
        // Only rows whose WeatherCause is set enter this PostedUtc index, so it helps only queries
        // that include that condition.
        e.HasIndex(x=>x.PostedUtc).HasFilter("\"WeatherCause\" IS NOT NULL");
        e.HasIndex(x=>new{x.CompanyId,x.Status});
        // Many trips can reference one client, and Client carries no collection of its trips.
        e.HasOne(x=>x.Client).WithMany()
         .HasForeignKey(x=>x.ClientId);
        // Legs link to their trip through TripId, with no navigation back to the trip.
        e.HasMany(x=>x.Legs).WithOne()
         .HasForeignKey(x=>x.TripId);}

    void ConfigureWorldRollMark(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.WorldRollMark> e){
        e.Property(x=>x.Kind).HasMaxLength(32);
        // The unique Kind keeps at most one mark row per kind.
        e.HasIndex(x=>x.Kind).IsUnique();}

    void ConfigureRoadshow(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.Roadshow> e){
        e.Property(x=>x.RoadshowKey).HasMaxLength(200);
        // RoadshowKey is unique and may be up to 200 characters, so a duplicate key fails at
        // SaveChanges.
        e.HasIndex(x=>x.RoadshowKey).IsUnique();
        e.Property(x=>x.FirmName).HasMaxLength(160);
        e.Property(x=>x.RegionId).HasMaxLength(64);
        e.Property(x=>x.HqIcao).HasMaxLength(8);
        e.Property(x=>x.PartyIds).HasMaxLength(400);
        e.HasIndex(x=>x.FirmId);
        e.HasIndex(x=>new{x.Status,x.StartsUtc});
        e.HasIndex(x=>x.TripId);}

    void ConfigureAircraftRental(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.AircraftRental> e){
        e.HasIndex(x=>x.AircraftId);
        e.HasIndex(x=>x.OwnerAircraftId);
        e.Property(x=>x.OperatorName).HasMaxLength(128);
        e.Property(x=>x.HomeIcao).HasMaxLength(8);}

    void ConfigureReputationEvent(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.ReputationEvent> e){
        e.Property(x=>x.Reason).HasMaxLength(200);
        e.HasIndex(x=>x.OccurredUtc);}

    void ConfigureHangarRental(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.HangarRental> e){
        e.Property(x=>x.AirportIcao).HasMaxLength(8);
        e.Property(x=>x.FboId).HasMaxLength(64);
        // Because of the database default, EF leaves Kind out of the insert when it holds the
        // enum's zero value, and the database then writes Monthly, the leased kind, which is that
        // same zero value.
        e.Property(x=>x.Kind).HasDefaultValue(BelveRo.Core.Facilities.HangarKind.Monthly);
        e.HasIndex(x=>x.AircraftId);}

    void ConfigureFboContract(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.FboContract> e){
        e.Property(x=>x.ChainKey).HasMaxLength(64);
        e.Property(x=>x.ChainName).HasMaxLength(128);
        e.Property(x=>x.Level).HasMaxLength(32);
        e.Property(x=>x.EndReason).HasMaxLength(200);
        e.HasIndex(x=>new{x.CompanyId,x.Status});
    }

    void ConfigureFboUse(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.FboUse> e){
        e.Property(x=>x.AirportIcao).HasMaxLength(8);
        e.Property(x=>x.FboId).HasMaxLength(64);
        e.Property(x=>x.ChainKey).HasMaxLength(64);
        // FboUse has three overlapping time indexes: per company, per aircraft, and per company
        // and FBO. Each ends in AtUtc, so a date range can be scanned after the equality columns.
        e.HasIndex(x=>new{x.CompanyId,x.AtUtc});
        e.HasIndex(x=>new{x.AircraftId,x.AtUtc});
        e.HasIndex(x=>new{x.CompanyId,x.FboId,x.AtUtc});
        e.HasIndex(x=>x.ContractId);}

    void ConfigureOwnedFbo(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.OwnedFbo> e){
        e.Property(x=>x.FboId).HasMaxLength(64);
        e.Property(x=>x.AirportIcao).HasMaxLength(8);
        e.Property(x=>x.Name).HasMaxLength(128);
        e.HasIndex(x=>x.AirportIcao);}

    void ConfigureCrewMember(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.CrewMember> e){
        e.Property(x=>x.Name).HasMaxLength(128);
        e.Property(x=>x.NameKey).HasMaxLength(64);
        // A crew member's NameKey must be unique, while FormerName is not indexed at all.
        e.HasIndex(x=>x.NameKey).IsUnique();
        e.Property(x=>x.FormerName).HasMaxLength(128);
        e.Property(x=>x.RegionId).HasMaxLength(64);
        e.Property(x=>x.HomeIcao).HasMaxLength(8);
        e.Property(x=>x.LocationIcao).HasMaxLength(8);
        e.Property(x=>x.Ratings).HasMaxLength(400);
        // Status leads so that roster queries by status are served, optionally narrowed by region.
        e.HasIndex(x=>new{x.Status,x.RegionId});}

    void ConfigureSquawk(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.Squawk> e){
        e.Property(x=>x.Title).HasMaxLength(200);
        e.Property(x=>x.Code).HasMaxLength(40);
        e.HasIndex(x=>x.AircraftId);}

    void ConfigureMaintenanceWork(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.MaintenanceWork> e){
        e.Property(x=>x.Description).HasMaxLength(200);
        e.Property(x=>x.AirportIcao).HasMaxLength(8);
        e.Property(x=>x.Registration).HasMaxLength(12);
        e.HasIndex(x=>x.AircraftId);}

    void ConfigureAircraftListing(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.AircraftListing> e){
        e.Property(x=>x.TypeName).HasMaxLength(128);
        e.Property(x=>x.Registration).HasMaxLength(12);
        e.Property(x=>x.LocationIcao).HasMaxLength(8);
        e.Property(x=>x.Seller).HasMaxLength(128);
        // Listings per type are not unique, unlike TypeMarket, which holds one row per TypeName.
        e.HasIndex(x=>x.TypeName);}

    void ConfigureTypeMarket(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<BelveRo.Core.Domain.TypeMarket> e){
        e.Property(x=>x.TypeName).HasMaxLength(128);
        // The unique TypeName allows one market row per aircraft type, and inserting a duplicate
        // fails at SaveChanges.
        e.HasIndex(x=>x.TypeName).IsUnique();}
}
