/*
 * Configures part of the Entity Framework Core model for the save database. Each private method
 * takes the builder for one entity type and sets string column lengths, indexes, relationships
 * and, for company-owned entities, a query filter registered under the CompanyFilter name. The
 * filters compare against ScopeCompanyId whenever a query runs, so one model serves every company.
 * A null scope shows all rows, and a set scope hides other companies' rows. The methods only act
 * on the builder they are given, so they matter only while the model is being built.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.ModelScans;
using BelveRo.Core.News;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class SaveDbContext : DbContext
{
    private void ConfigureClientHistory(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<ClientHistory> e)
    {
        // SQLite does not enforce these lengths, so they describe the intended limits rather than
        // guaranteeing them on this provider.
        e.Property(x => x.Kind).HasMaxLength(32);
        e.Property(x => x.Line).HasMaxLength(400);
        e.Property(x => x.Data).HasMaxLength(400);
        // A client hub row goes with its client.
        e.HasOne<Client>().WithMany().HasForeignKey(x => x.ClientId)
            .OnDelete(DeleteBehavior.Cascade);
        // Leads with ClientId and then AtUtc, which suits reading one client's history in time
        // order.
        e.HasIndex(x => new { x.ClientId, x.AtUtc });
        e.HasIndex(x => new { x.CompanyId, x.ClientId, x.Kind });
        // Unlike the other filters here, this one also lets through rows whose CompanyId is null,
        // so those history rows stay visible under every company scope.
        e.HasQueryFilter(CompanyFilter,
            x => ScopeCompanyId == null || x.CompanyId == null
                 || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureClientComplaint(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<ClientComplaint> e)
    {
        e.Property(x => x.ClientName).HasMaxLength(128);
        e.Property(x => x.Line).HasMaxLength(600);
        e.HasIndex(x => new { x.CompanyId, x.ClientId });
        // With ScopeCompanyId null the filter is true for every row. With a scope of 7, only rows
        // whose CompanyId is 7 pass, and rows with a null CompanyId are hidden.
        e.HasQueryFilter(CompanyFilter,
            x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureClientContact(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<ClientContact> e)
    {
        e.Property(x => x.Kind).HasMaxLength(16);
        e.Property(x => x.AirportIcao).HasMaxLength(8);
        e.Property(x => x.ToName).HasMaxLength(128);
        e.Property(x => x.Channel).HasMaxLength(16);
        e.Property(x => x.Reply).HasMaxLength(600);
        e.Property(x => x.ReplyKind).HasMaxLength(16);
        e.Property(x => x.Remedy).HasMaxLength(16);
        e.Property(x => x.Result).HasMaxLength(16);
        // DataJson allows the largest length in this file, 2000, against 600 for the text fields.
        e.Property(x => x.DataJson).HasMaxLength(2000);
        e.Property(x => x.Line).HasMaxLength(600);
        e.HasIndex(x => new { x.CompanyId, x.TripId });
        // Leads with CompanyId so that per-company lookups by client, and then by SentUtc, can use
        // the same index.
        e.HasIndex(x => new { x.CompanyId, x.ClientId, x.SentUtc });
        e.HasQueryFilter(CompanyFilter,
            x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureTripHappening(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TripHappening> e)
    {
        e.Property(x => x.ClientName).HasMaxLength(128);
        e.Property(x => x.FromIcao).HasMaxLength(8);
        e.Property(x => x.ToIcao).HasMaxLength(8);
        e.Property(x => x.Outcome).HasMaxLength(400);
        e.Property(x => x.OfferIcao).HasMaxLength(8);
        e.HasIndex(x => x.TripId);
        // A standalone index on AnswerByUtc supports range scans by that time across all trips.
        e.HasIndex(x => x.AnswerByUtc);
        e.HasQueryFilter(CompanyFilter,
            x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureLegService(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<LegService> e)
    {
        e.Property(x => x.AirportIcao).HasMaxLength(8);
        e.HasIndex(x => x.TripId);
        // A unique index on (LegId, Kind) allows at most one service of each kind per leg, so a
        // second insert of the same pair fails when saved.
        e.HasIndex(x => new { x.LegId, x.Kind }).IsUnique();
        e.HasQueryFilter(CompanyFilter,
            x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureCrewLeg(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<CrewLeg> e)
    {
        e.Property(x => x.FromIcao).HasMaxLength(8);
        e.Property(x => x.ToIcao).HasMaxLength(8);
        e.Property(x => x.AlternateIcao).HasMaxLength(8);
        e.Property(x => x.ArrivalIcao).HasMaxLength(8);
        // Indexed on its own so rows can be found by their NextMomentUtc time without a trip or
        // crew key.
        e.HasIndex(x => x.NextMomentUtc);
        e.HasIndex(x => x.TripId);
        // Each seat's crew member id is indexed separately, so looking up legs for one pilot needs
        // a check against each of the four columns.
        e.HasIndex(x => x.CaptainId);
        e.HasIndex(x => x.FirstOfficerId);
        e.HasIndex(x => x.ReliefPilotId);
        e.HasIndex(x => x.ReliefPilot2Id);
        // PilotIds is left out of the mapping, so it gets no column and must not be
        // used inside database queries.
        e.Ignore(x => x.PilotIds);
        e.HasQueryFilter(CompanyFilter,
            x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureCrewDutyPeriod(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<CrewDutyPeriod> e)
    {
        // Pairs CrewMemberId with EndUtc, which suits finding one crew member's duty periods by
        // end time.
        e.HasIndex(x => new { x.CrewMemberId, x.EndUtc });
        e.HasQueryFilter(CompanyFilter,
            x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureTripReliefPilot(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TripReliefPilot> e)
    {
        // One relief row per (trip, seat).
        e.HasIndex(x => new { x.TripId, x.Seat }).IsUnique();
        e.HasIndex(x => x.CrewMemberId);
        e.HasQueryFilter(CompanyFilter,
            x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureTravelTicket(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TravelTicket> e)
    {
        // These IATA-style lengths follow the same pattern as elsewhere: ICAO codes get 8
        // characters and names get 128.
        e.Property(x => x.PassengerName).HasMaxLength(128);
        e.Property(x => x.FromIcao).HasMaxLength(8);
        e.Property(x => x.ToIcao).HasMaxLength(8);
        e.Property(x => x.Reference).HasMaxLength(8);
        e.Property(x => x.Seat).HasMaxLength(8);
        e.Property(x => x.Carrier).HasMaxLength(128);
        e.HasIndex(x => new { x.CompanyId, x.ArrivesUtc });
        e.HasIndex(x => x.TripLegId);
        e.HasQueryFilter(CompanyFilter,
            x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureCrewTraining(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<CrewTraining> e)
    {
        e.Property(x => x.PilotName).HasMaxLength(128);
        e.Property(x => x.Code).HasMaxLength(32);
        e.Property(x => x.Name).HasMaxLength(128);
        e.Property(x => x.SchoolName).HasMaxLength(128);
        e.Property(x => x.AirportIcao).HasMaxLength(8);
        // The column order CompanyId, Status, EndsUtc suits filtering one company's training by
        // status and then by end time.
        e.HasIndex(x => new { x.CompanyId, x.Status, x.EndsUtc });
        e.HasIndex(x => x.CrewMemberId);
        e.HasQueryFilter(CompanyFilter,
            x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    /// <summary>
    /// Trip is given no company filter here, so its queries are not narrowed by ScopeCompanyId
    /// through this method.
    /// </summary>
    private void ConfigureTripEarly(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<Trip> e)
    {
        e.Property(x => x.QueueProblem).HasMaxLength(400);
        e.HasIndex(x => x.BookedCaptainId);
        e.Property(x => x.PassOnReason).HasMaxLength(32);
        e.Property(x => x.PassedOnByName).HasMaxLength(128);
        e.HasIndex(x => x.PassOnAtUtc);
        e.HasIndex(x => x.PassedOnById);
    }

    private void ConfigureAircraftType(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AircraftType> e)
    {
        // JetCardName must be unique across all aircraft types, while Icao is indexed without
        // uniqueness so several types may share one code.
        e.HasIndex(x => x.JetCardName).IsUnique();
        e.HasIndex(x => x.Icao);
    }

    private void ConfigurePilotRating(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<PilotRating> e)
    {
        e.Property(x => x.Code).HasMaxLength(32);
        e.Property(x => x.Source).HasMaxLength(32);
        // Rating codes are unique per company, so two companies may both hold the same Code but
        // one company may not repeat it.
        e.HasIndex(x => new { x.CompanyId, x.Code }).IsUnique();
    }

    private void ConfigureCheckride(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<Checkride> e)
    {
        // Checkride only receives column lengths, with no index or company filter.
        e.Property(x => x.Rating).HasMaxLength(32);
        e.Property(x => x.SchoolAirportIcao).HasMaxLength(8);
    }
}
