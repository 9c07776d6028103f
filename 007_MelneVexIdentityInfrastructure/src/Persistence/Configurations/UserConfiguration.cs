/*
 * Maps the User aggregate onto the "users" table for Entity Framework Core, turning typed
 * identifiers and value objects into plain column values on write and back into domain objects on
 * read. Configure runs while the model is built and sets names, lengths, defaults and indexes
 * property by property. Collections are mapped through private backing fields by name, and the
 * matching public properties are ignored so that each list lands in one column only. Role and
 * access-group lists use the two shared comparers so that in-place edits to those lists are still
 * seen as changes.
 */
using ChangeTracking = Microsoft.EntityFrameworkCore.ChangeTracking;
using EntityFrameworkCore = Microsoft.EntityFrameworkCore;
using MelneVex.Identity.Domain.AccessGroups;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Domain.Departments;
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

/// <summary>
/// Holds no per-instance state; the comparers are static so every model build reuses the same
/// instances.
/// </summary>
public class UserConfiguration : IEntityTypeConfiguration<User>
{
    /// <summary>
    /// Treats two lists as equal only when they hold equal items in the same order, so [a, b] and
    /// [b, a] count as different. The hash folds each item's Value in order. The snapshot is a new
    /// list, so adding to or removing from the tracked list later differs from the snapshot and
    /// marks the column modified. Neither lambda checks for null, so the backing field is expected
    /// to hold a list.
    /// </summary>
    private static readonly ChangeTracking.ValueComparer<List<AccessGroupId>> _accessGroupIdsComparer =
        new ChangeTracking.ValueComparer<List<AccessGroupId>>(
            (c1, c2) => c1.SequenceEqual(c2),
            c => c.Aggregate(0, (hash, item) => HashCode.Combine(hash, item.Value)),
            c => c.ToList());

    /// <summary>
    /// Follows the same rules as the access-group comparer, applied to role identifiers.
    /// </summary>
    private static readonly ChangeTracking.ValueComparer<List<RoleId>> _roleIdsComparer =
        new ChangeTracking.ValueComparer<List<RoleId>>(
            (c1, c2) => c1.SequenceEqual(c2),
            c => c.Aggregate(0, (hash, item) => HashCode.Combine(hash, item.Value)),
            c => c.ToList());

    public void Configure(EntityTypeBuilder<User> builder)
    {
        // Every column name below belongs to this table.
        EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable<User>(builder, "users");

        builder.HasKey(u => u.Id);

        // The key is stored as the raw value inside UserId and rebuilt through UserId.From on
        // read.
        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<UserId>(
            builder.Property(u => u.Id)
            .HasConversion(id => id.Value, value => UserId.From(value)), "id");

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<Email>(
            builder.Property(u => u.Email)
            .HasConversion(
                email => email.Value,
                value => Email.Of(value))
            .IsRequired()
            .HasMaxLength(256), "email");
        // Uniqueness is checked on the converted string, so two Email objects that produce the
        // same Value collide.
        builder.HasIndex(u => u.Email).IsUnique();

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<Username>(
            builder.Property(u => u.Username)
            .HasConversion(
                username => username.Value,
                value => Username.Of(value))
            .IsRequired()
            .HasMaxLength(50), "username");
        builder.HasIndex(u => u.Username).IsUnique();

        // The Password object is stored only as its hash. On read, the hash is rebuilt through
        // Password.FromHash, so a directory user's empty hash stays an empty Password and is
        // written back as it was; only a null hash gives a null Password.
        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<Password>(
            builder.Property(u => u.Password)
            .HasConversion(
                p => p.Hash,
                hash => hash != null ? Password.FromHash(hash, null!) : null)
            .IsRequired()
            .HasMaxLength(512), "password_hash");

        // Both directions pass null through, so a user with no phone number has a NULL column and
        // a null property.
        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<PhoneNumber>(builder.Property(u => u.PhoneNumber)
            .HasConversion(
                phone => phone != null ? phone.Value : null,
                value => value != null ? PhoneNumber.Of(value) : null)
            .HasMaxLength(20), "phone_number");

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<string>(
            builder.Property(u => u.FirstName)
            .HasMaxLength(100), "first_name");

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<string>(
            builder.Property(u => u.LastName)
            .HasMaxLength(100), "last_name");

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<string>(
            builder.Property(u => u.AvatarUrl)
            .HasMaxLength(500), "avatar_url");

        // Sets a database default for rows inserted without a value in this column; the other
        // boolean and counter defaults below follow the same pattern.
        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasDefaultValue<bool>(EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<bool>(
            builder.Property(u => u.IsActive), "is_active"), true);

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasDefaultValue<bool>(EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<bool>(
            builder.Property(u => u.EmailConfirmed), "email_confirmed"), false);

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasDefaultValue<bool>(EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<bool>(
            builder.Property(u => u.TwoFactorEnabled), "two_factor_enabled"), false);

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<string>(
            builder.Property(u => u.AuthenticatorKey)
            .HasMaxLength(500), "authenticator_key");

        // Recovery codes live in the private _recoveryCodes field and are stored as a jsonb array
        // written with default serializer options. On read, a blank column becomes an empty list,
        // as does JSON that deserializes to null. The inline comparer treats two null lists as
        // equal and compares non-null lists item by item in order.
        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnType<List<string>>(EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<List<string>>(
            builder.Property<List<string>>("_recoveryCodes"), "recovery_codes"), "jsonb")
            .HasConversion(
                v => JsonSerializer.Serialize(v, null as JsonSerializerOptions),
                v => string.IsNullOrWhiteSpace(v)
                    ? new List<string>()
                    : JsonSerializer.Deserialize<List<string>>(v, null as JsonSerializerOptions) ?? new List<string>(),
                new EntityFrameworkCore.ChangeTracking.ValueComparer<List<string>>(
                    (c1, c2) => (c1 == null && c2 == null) || (c1 != null && c2 != null && c1.SequenceEqual(c2)),
                    c => c == null ? 0 : c.Aggregate(0, (a, v) => HashCode.Combine(a, v.GetHashCode())),
                    c => c == null ? null : c.ToList()));
        // Only the backing field is mapped; mapping the public property as well would add a second
        // column for the same data.
        builder.Ignore(u => u.RecoveryCodes);

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<string>(
            builder.Property(u => u.PasswordResetToken)
            .HasMaxLength(64), "password_reset_token");

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<DateTimeOffset?>(builder.Property(u => u.PasswordResetTokenExpiry), "password_reset_token_expiry");

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<string>(
            builder.Property(u => u.EmailVerificationToken)
            .HasMaxLength(64), "email_verification_token");

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<DateTimeOffset?>(builder.Property(u => u.EmailVerificationTokenExpiry), "email_verification_token_expiry");

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<DateTimeOffset>(
            builder.Property(u => u.CreatedAt), "created_at").IsRequired();

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<DateTimeOffset?>(builder.Property(u => u.UpdatedAt), "updated_at");

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<DateTimeOffset?>(builder.Property(u => u.LastLoginAt), "last_login_at");

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasDefaultValue<int>(EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<int>(
            builder.Property(u => u.FailedLoginAttempts), "failed_login_attempts"), 0);

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<DateTimeOffset?>(builder.Property(u => u.LockoutEnd), "lockout_end");

        // The enum is stored by member name instead of by number, in at most 10 characters, and
        // defaults to Local in the database.
        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasDefaultValue<AuthenticationSource>(EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<AuthenticationSource>(
            builder.Property(u => u.AuthenticationSource), "authentication_source")
            .HasConversion<string>()
            .HasMaxLength(10), AuthenticationSource.Local);

        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<string>(
            builder.Property(u => u.LdapDistinguishedName)
            .HasMaxLength(500), "ldap_distinguished_name");

        // The department is optional: a null DepartmentId is stored as a NULL Guid and comes back
        // as null.
        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<DepartmentId>(builder.Property(u => u.DepartmentId)
            .HasConversion(
                id => id != null ? (Guid?)id.Value : null,
                value => value.HasValue ? DepartmentId.From(value.Value) : null), "department_id");
        // Names the index explicitly instead of leaving the name to Entity Framework's convention.
        EntityFrameworkCore.RelationalIndexBuilderExtensions.HasDatabaseName<User>(builder.HasIndex(u => u.DepartmentId), "ix_users_department_id");

        // Domain events live only in memory and are never written to the table.
        builder.Ignore(u => u.DomainEvents);

        // These public collections are replaced by the backing fields mapped below, so ignoring
        // them stops Entity Framework from trying to map them as navigations or columns.
        builder.Ignore(u => u.RoleIds);
        builder.Ignore(u => u.AccessGroupIds);
        builder.Ignore(u => u.Claims);
        builder.Ignore(u => u.Logins);

        // Stores the role list as a jsonb array of the Guid values. For example, two RoleIds are
        // written as a two-element array and read back by passing each Guid through RoleId.From.
        // Order is kept, which matters because the comparer is order-sensitive.
        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnType<List<RoleId>>(EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<List<RoleId>>(
            builder.Property<List<RoleId>>("_roleIds"), "role_ids"), "jsonb")
            .HasConversion(
                v => JsonSerializer.Serialize(v.Select(r => r.Value).ToList(), null as JsonSerializerOptions),
                v => JsonSerializer.Deserialize<List<Guid>>(v, null as JsonSerializerOptions)!.Select(RoleId.From).ToList(),
                _roleIdsComparer);

        // Uses the same layout as role_ids, with access-group Guids rebuilt through
        // AccessGroupId.From.
        EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnType<List<AccessGroupId>>(EntityFrameworkCore.RelationalPropertyBuilderExtensions.HasColumnName<List<AccessGroupId>>(
            builder.Property<List<AccessGroupId>>("_accessGroupIds"), "access_group_ids"), "jsonb")
            .HasConversion(
                v => JsonSerializer.Serialize(v.Select(g => g.Value).ToList(), null as JsonSerializerOptions),
                v => JsonSerializer.Deserialize<List<Guid>>(v, null as JsonSerializerOptions)!.Select(AccessGroupId.From).ToList(),
                _accessGroupIdsComparer);

        // Claims are owned entities held in the private _claims field. They have no table of their
        // own and are stored as one JSON document per user in the "claims" column.
        builder.OwnsMany<UserClaim>("_claims", claims =>
        {
            EntityFrameworkCore.RelationalOwnedNavigationBuilderExtensions.ToJson<User, UserClaim>(claims, "claims");
            // These length limits apply to properties inside the JSON document, not to separate
            // table columns.
            claims.Property(c => c.ClaimType)
                .HasMaxLength(100);

            claims.Property(c => c.ClaimValue)
                .HasMaxLength(500);
        });

        // External logins follow the same owned-JSON pattern as claims, stored in the "logins"
        // column from the _logins field.
        builder.OwnsMany<UserLogin>("_logins", logins =>
        {
            EntityFrameworkCore.RelationalOwnedNavigationBuilderExtensions.ToJson<User, UserLogin>(logins, "logins");
            logins.Property(l => l.Provider)
                .HasMaxLength(100);

            logins.Property(l => l.ProviderKey)
                .HasMaxLength(256);

            logins.Property(l => l.DisplayName)
                .HasMaxLength(200);
        });
    }
}
