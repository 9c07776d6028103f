/*
 * Maps the Tenant aggregate to the tenants table with snake_case columns; the typed id and the
 * tenant code are stored as their values, and a code can be stored only once.
 */
using MelneVex.Identity.Domain.Tenants;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

public class TenantConfiguration : IEntityTypeConfiguration<Tenant>
{
    public void Configure(EntityTypeBuilder<Tenant> builder)
    {
        builder.ToTable("tenants");

        builder.HasKey(t => t.Id);

        builder.Property(t => t.Id)
            .HasColumnName("id")
            .HasConversion(id => id.Value, value => TenantId.From(value));

        builder.Property(t => t.Code)
            .HasColumnName("code")
            .HasConversion(code => code.Value, value => TenantCode.Of(value))
            .HasMaxLength(50)
            .IsRequired();

        builder.Property(t => t.Name)
            .HasColumnName("name")
            .HasMaxLength(200);

        builder.Property(t => t.Description)
            .HasColumnName("description")
            .HasMaxLength(500);

        builder.Property(t => t.IsActive)
            .HasColumnName("is_active");

        builder.Property(t => t.CreatedAt)
            .HasColumnName("created_at");

        builder.Property(t => t.UpdatedAt)
            .HasColumnName("updated_at");

        builder.HasIndex(t => t.Code).IsUnique();

        builder.Ignore(t => t.DomainEvents);
    }
}
