/*
 * Maps NatsClientSession, the observation history of one messaging client name, to the
 * nats_client_sessions table with snake_case columns; a client name is stored once.
 */
using MelneVex.Identity.Domain.Nats;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

/// <summary>
/// Unlike the aggregates, this entity's Id is mapped as-is with no value conversion, and no
/// DomainEvents property is ignored.
/// </summary>
public class NatsClientSessionConfiguration : IEntityTypeConfiguration<NatsClientSession>
{
    public void Configure(EntityTypeBuilder<NatsClientSession> builder)
    {
        builder.ToTable("nats_client_sessions");

        builder.HasKey(s => s.Id);

        builder.Property(s => s.Id).HasColumnName("id");
        builder.Property(s => s.ClientName).HasColumnName("client_name").HasMaxLength(200).IsRequired();
        builder.Property(s => s.Kind).HasColumnName("kind").HasMaxLength(20);
        builder.Property(s => s.FirstSeenAt).HasColumnName("first_seen_at");
        builder.Property(s => s.LastSeenAt).HasColumnName("last_seen_at");
        // ConnectCount and SampleCount are plain columns, so incrementing them means loading the
        // row, changing it and saving it.
        builder.Property(s => s.ConnectCount).HasColumnName("connect_count");
        builder.Property(s => s.SampleCount).HasColumnName("sample_count");
        builder.Property(s => s.LastRemoteAddress).HasColumnName("last_remote_address").HasMaxLength(100);

        // Because of the unique index, recording a client that already has a row must update that
        // row; inserting a second one fails at SaveChanges.
        builder.HasIndex(s => s.ClientName).IsUnique();
        // This index lets queries that filter or order by last_seen_at use an index.
        builder.HasIndex(s => s.LastSeenAt);
    }
}
