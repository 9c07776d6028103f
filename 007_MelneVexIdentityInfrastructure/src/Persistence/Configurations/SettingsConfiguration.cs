/*
 * Maps the system Settings entity to the "Settings" table with the property names as column
 * names, lower-cased because the data export writes them unquoted (PostgreSQL folds unquoted
 * names to lower case); the typed id is stored as its Guid.
 */
using MelneVex.Identity.Domain.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

public class SettingsConfiguration : IEntityTypeConfiguration<Settings>
{
    public void Configure(EntityTypeBuilder<Settings> builder)
    {
        builder.ToTable("Settings");

        builder.HasKey(s => s.Id);

        builder.Property(s => s.Id)
            .HasConversion(id => id.Value, value => new SettingsId(value));

        builder.Property(s => s.PasswordSpecialCharacters).HasMaxLength(100);
        builder.Property(s => s.SiteName).HasMaxLength(200);
        builder.Property(s => s.SiteLogo).HasMaxLength(1000);
        builder.Property(s => s.SiteFooter).HasMaxLength(1000);
        builder.Property(s => s.SelfRegistrationAllowedDomains).HasMaxLength(1000);

        foreach (var property in builder.Metadata.GetProperties())
            property.SetColumnName(property.Name.ToLowerInvariant());
    }
}
