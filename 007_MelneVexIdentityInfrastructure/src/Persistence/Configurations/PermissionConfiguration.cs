/*
 * Maps the Permission aggregate to the permissions table with snake_case columns; the typed id and
 * the permission code are stored as their values, and a code can be stored only once.
 */
using MelneVex.Identity.Domain.Permissions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

public class PermissionConfiguration : IEntityTypeConfiguration<Permission>
{
    public void Configure(EntityTypeBuilder<Permission> builder)
    {
        builder.ToTable("permissions");

        builder.HasKey(p => p.Id);

        builder.Property(p => p.Id)
            .HasColumnName("id")
            .HasConversion(id => id.Value, value => PermissionId.From(value));

        builder.Property(p => p.Code)
            .HasColumnName("code")
            .HasConversion(code => code.Value, value => PermissionCode.Of(value))
            .HasMaxLength(100)
            .IsRequired();

        builder.Property(p => p.Name)
            .HasColumnName("name")
            .HasMaxLength(200)
            .IsRequired();

        builder.Property(p => p.Description)
            .HasColumnName("description")
            .HasMaxLength(500);

        builder.Property(p => p.Group)
            .HasColumnName("group")
            .HasMaxLength(100);

        builder.Property(p => p.IsSystem)
            .HasColumnName("is_system");

        builder.Property(p => p.CreatedAt)
            .HasColumnName("created_at");

        builder.HasIndex(p => p.Code).IsUnique();

        builder.Ignore(p => p.DomainEvents);
    }
}
