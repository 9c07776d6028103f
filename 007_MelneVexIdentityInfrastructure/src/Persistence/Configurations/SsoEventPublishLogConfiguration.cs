/*
 * Maps SsoEventPublishLog, one logged publish attempt of an SSO event, to the
 * sso_event_publish_logs table with snake_case columns, indexed by time for the paged log.
 */
using MelneVex.Identity.Domain.SsoEvents;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

/// <summary>
/// The Id is mapped directly with no conversion, and no DomainEvents property is ignored here,
/// unlike the aggregate mappings.
/// </summary>
public class SsoEventPublishLogConfiguration : IEntityTypeConfiguration<SsoEventPublishLog>
{
    public void Configure(EntityTypeBuilder<SsoEventPublishLog> builder)
    {
        builder.ToTable("sso_event_publish_logs");

        builder.HasKey(l => l.Id);

        builder.Property(l => l.Id).HasColumnName("id");
        builder.Property(l => l.Subject).HasColumnName("subject").HasMaxLength(200).IsRequired();
        builder.Property(l => l.PayloadSummary).HasColumnName("payload_summary").HasMaxLength(500);
        // PayloadJson and ErrorMessage have no maximum length, so the provider's unbounded text
        // type holds them; PayloadSummary is capped at 500.
        builder.Property(l => l.PayloadJson).HasColumnName("payload_json");
        builder.Property(l => l.Success).HasColumnName("success");
        builder.Property(l => l.ErrorMessage).HasColumnName("error_message");
        builder.Property(l => l.DurationMs).HasColumnName("duration_ms");
        // Sequence is stored as given and has no index, so ordering by it cannot use one.
        builder.Property(l => l.Sequence).HasColumnName("sequence");
        builder.Property(l => l.Timestamp).HasColumnName("timestamp");

        builder.HasIndex(l => l.Timestamp);
        // The Subject index is not unique, so any number of attempts for one subject can be
        // logged.
        builder.HasIndex(l => l.Subject);
    }
}
