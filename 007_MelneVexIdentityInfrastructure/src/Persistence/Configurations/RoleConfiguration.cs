/*
 * Maps the Role aggregate to the roles table with snake_case columns. The typed id and the role
 * name are stored as their values; the granted permission ids live in the private _permissionIds
 * field and are stored as a JSON array of Guids in permission_ids, in order, with a comparer that
 * notices in-place edits of the list.
 */
using System.Text.Json;
using MelneVex.Identity.Domain.Permissions;
using MelneVex.Identity.Domain.Roles;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

public class RoleConfiguration : IEntityTypeConfiguration<Role>
{
    private static readonly ValueComparer<List<PermissionId>> _permissionIdsComparer =
        new(
            (c1, c2) => c1!.SequenceEqual(c2!),
            c => c.Aggregate(0, (hash, item) => HashCode.Combine(hash, item.Value)),
            c => c.ToList());

    public void Configure(EntityTypeBuilder<Role> builder)
    {
        builder.ToTable("roles");

        builder.HasKey(r => r.Id);

        builder.Property(r => r.Id)
            .HasColumnName("id")
            .HasConversion(id => id.Value, value => RoleId.From(value));

        builder.Property(r => r.Name)
            .HasColumnName("name")
            .HasConversion(name => name.Value, value => RoleName.Of(value))
            .HasMaxLength(50)
            .IsRequired();

        builder.Property(r => r.ClientId)
            .HasColumnName("client_id")
            .HasMaxLength(200);

        builder.Property(r => r.Description)
            .HasColumnName("description")
            .HasMaxLength(500);

        builder.Property(r => r.IsSystem)
            .HasColumnName("is_system");

        builder.Property(r => r.CreatedAt)
            .HasColumnName("created_at");

        builder.Property(r => r.UpdatedAt)
            .HasColumnName("updated_at");

        builder.Property<List<PermissionId>>("_permissionIds")
            .HasColumnName("permission_ids")
            .HasColumnType("jsonb")
            .HasConversion(
                v => JsonSerializer.Serialize(v.Select(p => p.Value).ToList(), (JsonSerializerOptions?)null),
                v => JsonSerializer.Deserialize<List<Guid>>(v, (JsonSerializerOptions?)null)!.Select(PermissionId.From).ToList(),
                _permissionIdsComparer);

        builder.HasIndex(r => r.Name);
        builder.HasIndex(r => r.ClientId);

        builder.Ignore(r => r.PermissionIds);
        builder.Ignore(r => r.IsGlobal);
        builder.Ignore(r => r.IsClientScoped);
        builder.Ignore(r => r.DomainEvents);
    }
}
