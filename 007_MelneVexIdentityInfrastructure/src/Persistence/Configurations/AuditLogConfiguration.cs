/*
 * Maps the identity AuditLog record to the audit_logs table with snake_case columns, indexed by
 * time and by category for the filtered, newest-first listing.
 */
using MelneVex.Identity.Domain.Audit;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

public class AuditLogConfiguration : IEntityTypeConfiguration<AuditLog>
{
    public void Configure(EntityTypeBuilder<AuditLog> builder)
    {
        builder.ToTable("audit_logs");

        builder.HasKey(a => a.Id);

        builder.Property(a => a.Id).HasColumnName("id");
        // On PostgreSQL these become varchar(100) columns, so longer text fails on insert, while
        // SQLite does not enforce the length.
        builder.Property(a => a.Action).HasColumnName("action").HasMaxLength(100).IsRequired();
        builder.Property(a => a.Category).HasColumnName("category").HasMaxLength(100).IsRequired();
        builder.Property(a => a.ActorUserId).HasColumnName("actor_user_id").HasMaxLength(100);
        builder.Property(a => a.ActorEmail).HasColumnName("actor_email").HasMaxLength(256);
        builder.Property(a => a.TargetType).HasColumnName("target_type").HasMaxLength(100);
        builder.Property(a => a.TargetId).HasColumnName("target_id").HasMaxLength(200);
        // Details has no maximum length, so it maps to an unbounded text column.
        builder.Property(a => a.Details).HasColumnName("details");
        // Fifty characters is enough for any IPv6 address in text form, which is at most 45
        // characters.
        builder.Property(a => a.IpAddress).HasColumnName("ip_address").HasMaxLength(50);
        builder.Property(a => a.UserAgent).HasColumnName("user_agent").HasMaxLength(500);
        builder.Property(a => a.Timestamp).HasColumnName("timestamp");

        // These are two separate, non-unique single-column indexes, so many rows may share a
        // timestamp or a category.
        builder.HasIndex(a => a.Timestamp);
        builder.HasIndex(a => a.Category);
    }
}
