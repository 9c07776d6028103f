/*
 * Maps ApiResource to the api_resources table with the property names as column names,
 * lower-cased because the data export writes them unquoted (PostgreSQL folds unquoted names to
 * lower case); a resource name can be stored only once.
 */
using MelneVex.Identity.Domain.ApiResources;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

public class ApiResourceConfiguration : IEntityTypeConfiguration<ApiResource>
{
    public void Configure(EntityTypeBuilder<ApiResource> builder)
    {
        builder.ToTable("api_resources");

        builder.HasKey(r => r.Id);

        builder.Property(r => r.Name).HasMaxLength(200).IsRequired();
        builder.Property(r => r.DisplayName).HasMaxLength(200);
        builder.Property(r => r.Description).HasMaxLength(1000);

        builder.HasIndex(r => r.Name).IsUnique();

        foreach (var property in builder.Metadata.GetProperties())
            property.SetColumnName(property.Name.ToLowerInvariant());
    }
}
