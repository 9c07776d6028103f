/*
 * Maps the ExternalIdp aggregate to the external_idps table with snake_case columns. The typed id
 * and the protocol are stored as their values; a provider name can be stored only once.
 */
using MelneVex.Identity.Domain.IdentityProviders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

/// <summary>
/// IdentityDbContext applies this class through ApplyConfigurationsFromAssembly, so it is picked up
/// from the assembly with no separate registration.
/// </summary>
public class ExternalIdpConfiguration : IEntityTypeConfiguration<ExternalIdp>
{
    public void Configure(EntityTypeBuilder<ExternalIdp> builder)
    {
        builder.ToTable("external_idps");

        builder.HasKey(e => e.Id);

        // Only the Guid inside ExternalIdpId is stored, and each loaded row rebuilds its id
        // through ExternalIdpId.From.
        builder.Property(e => e.Id)
            .HasColumnName("id")
            .HasConversion(id => id.Value, value => ExternalIdpId.From(value));

        builder.Property(e => e.Name).HasColumnName("name").HasMaxLength(100).IsRequired();
        builder.Property(e => e.DisplayName).HasColumnName("display_name").HasMaxLength(200);

        // The protocol is written as its string Value, at most 10 characters, and each row read
        // back is rebuilt through IdpProtocol.Of.
        builder.Property(e => e.Protocol)
            .HasColumnName("protocol")
            .HasConversion(p => p.Value, value => IdpProtocol.Of(value))
            .HasMaxLength(10)
            .IsRequired();

        builder.Property(e => e.Authority).HasColumnName("authority").HasMaxLength(500).IsRequired();
        builder.Property(e => e.ClientId).HasColumnName("client_id").HasMaxLength(200).IsRequired();
        builder.Property(e => e.ClientSecret).HasColumnName("client_secret").HasMaxLength(1000);
        builder.Property(e => e.CallbackPath).HasColumnName("callback_path").HasMaxLength(200);
        builder.Property(e => e.Scopes).HasColumnName("scopes").HasMaxLength(500);
        builder.Property(e => e.AutoProvisionUsers).HasColumnName("auto_provision_users");
        // AllowedDomains is stored as a single string of at most 1000 characters rather than as a
        // separate table.
        builder.Property(e => e.AllowedDomains).HasColumnName("allowed_domains").HasMaxLength(1000);
        builder.Property(e => e.IsActive).HasColumnName("is_active");
        builder.Property(e => e.CreatedAt).HasColumnName("created_at");
        builder.Property(e => e.UpdatedAt).HasColumnName("updated_at");

        // A second provider with an existing name is accepted by Add and fails only when
        // SaveChanges reaches the database.
        builder.HasIndex(e => e.Name).IsUnique();

        // DomainEvents is not a column; IdentityDbContext.SaveChangesAsync reads it by reflection,
        // clears it and dispatches the events after the save.
        builder.Ignore(e => e.DomainEvents);
    }
}
