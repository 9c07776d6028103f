/*
 * Maps LdapGroupMapping to the ldap_group_mappings table with snake_case columns; the mapping id
 * and the role id are stored as their Guids, and the directory group name is indexed for lookups.
 */
using MelneVex.Identity.Domain.Ldap;
using MelneVex.Identity.Domain.Roles;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

public class LdapGroupMappingConfiguration : IEntityTypeConfiguration<LdapGroupMapping>
{
    public void Configure(EntityTypeBuilder<LdapGroupMapping> builder)
    {
        builder.ToTable("ldap_group_mappings");

        builder.HasKey(m => m.Id);

        builder.Property(m => m.Id)
            .HasColumnName("id")
            .HasConversion(id => id.Value, value => LdapGroupMappingId.Of(value));

        builder.Property(m => m.LdapGroup)
            .HasColumnName("ldap_group")
            .HasMaxLength(500)
            .IsRequired();

        builder.Property(m => m.RoleId)
            .HasColumnName("role_id")
            .HasConversion(id => id.Value, value => RoleId.From(value));

        builder.Property(m => m.CreatedAt).HasColumnName("created_at");

        builder.HasIndex(m => m.LdapGroup);

        builder.Ignore(m => m.DomainEvents);
    }
}
