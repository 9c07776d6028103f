/*
 * Maps the AccessGroup aggregate to the access_groups table with snake_case columns. The group
 * name is unique; the allowed client ids live in the private _allowedClients field and are stored
 * as a JSON array in allowed_clients, with a comparer that notices in-place edits of the list.
 */
using System.Text.Json;
using MelneVex.Identity.Domain.AccessGroups;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

public class AccessGroupConfiguration : IEntityTypeConfiguration<AccessGroup>
{
    private static readonly ValueComparer<List<string>> _allowedClientsComparer =
        new(
            (c1, c2) => c1!.SequenceEqual(c2!),
            c => c.Aggregate(0, (hash, item) => HashCode.Combine(hash, item)),
            c => c.ToList());

    public void Configure(EntityTypeBuilder<AccessGroup> builder)
    {
        builder.ToTable("access_groups");

        builder.HasKey(g => g.Id);

        builder.Property(g => g.Id)
            .HasColumnName("id")
            .HasConversion(id => id.Value, value => AccessGroupId.From(value));

        builder.Property(g => g.Name)
            .HasColumnName("name")
            .HasConversion(name => name.Value, value => AccessGroupName.Of(value))
            .HasMaxLength(50)
            .IsRequired();

        builder.Property(g => g.Description)
            .HasColumnName("description")
            .HasMaxLength(500);

        builder.Property(g => g.CreatedAt)
            .HasColumnName("created_at");

        builder.Property(g => g.UpdatedAt)
            .HasColumnName("updated_at");

        builder.Property<List<string>>("_allowedClients")
            .HasColumnName("allowed_clients")
            .HasColumnType("jsonb")
            .HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                v => JsonSerializer.Deserialize<List<string>>(v, (JsonSerializerOptions?)null) ?? new List<string>(),
                _allowedClientsComparer);

        builder.HasIndex(g => g.Name).IsUnique();

        builder.Ignore(g => g.AllowedClients);
        builder.Ignore(g => g.DomainEvents);
    }
}
