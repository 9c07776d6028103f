/*
 * Maps the UserSession entity to the user_sessions table with snake_case columns. The strongly
 * typed session and user identifiers are stored as their underlying values and rebuilt through
 * UserSessionId.Of and UserId.From when read. A unique index and two non-unique indexes are
 * declared.
 */
using MelneVex.Identity.Domain.Sessions;
using MelneVex.Identity.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

public class UserSessionConfiguration : IEntityTypeConfiguration<UserSession>
{
    public void Configure(EntityTypeBuilder<UserSession> builder)
    {
        builder.ToTable("user_sessions");

        builder.HasKey(s => s.Id);

        builder.Property(s => s.Id)
            .HasColumnName("id")
            .HasConversion(id => id.Value, value => UserSessionId.Of(value));

        builder.Property(s => s.UserId)
            .HasColumnName("user_id")
            .HasConversion(id => id.Value, value => UserId.From(value));

        // SessionId and IpAddress are required and length-capped, so an empty value or an overlong
        // value is rejected when the row is written.
        builder.Property(s => s.SessionId)
            .HasColumnName("session_id")
            .HasMaxLength(200)
            .IsRequired();

        builder.Property(s => s.IpAddress)
            .HasColumnName("ip_address")
            .HasMaxLength(50)
            .IsRequired();

        // UserAgent has no IsRequired call, so whether the column allows nulls follows the
        // property's own nullability.
        builder.Property(s => s.UserAgent)
            .HasColumnName("user_agent")
            .HasMaxLength(500);

        builder.Property(s => s.CreatedAt)
            .HasColumnName("created_at");

        builder.Property(s => s.LastActivityAt)
            .HasColumnName("last_activity_at");

        builder.Property(s => s.IsActive)
            .HasColumnName("is_active");

        builder.Property(s => s.RevokedAt)
            .HasColumnName("revoked_at");

        // Because the index is unique, the database rejects a second row that carries an already
        // stored session_id.
        builder.HasIndex(s => s.SessionId).IsUnique();
        builder.HasIndex(s => s.UserId);
        builder.HasIndex(s => s.IsActive);
    }
}
