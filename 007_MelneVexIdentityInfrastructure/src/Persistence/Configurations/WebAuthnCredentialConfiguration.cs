/*
 * Maps the WebAuthnCredential entity to the webauthn_credentials table with snake_case columns.
 * The credential and user identifiers are stored as their underlying values and rebuilt through
 * WebAuthnCredentialId.Of and UserId.From on read. A unique index on credential_id stops one
 * credential from being stored twice, and user_id is indexed separately.
 */
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Domain.WebAuthn;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelneVex.Identity.Infrastructure.Persistence.Configurations;

public class WebAuthnCredentialConfiguration : IEntityTypeConfiguration<WebAuthnCredential>
{
    public void Configure(EntityTypeBuilder<WebAuthnCredential> builder)
    {
        builder.ToTable("webauthn_credentials");

        builder.HasKey(c => c.Id);

        builder.Property(c => c.Id)
            .HasColumnName("id")
            .HasConversion(
                id => id.Value,
                value => WebAuthnCredentialId.Of(value));

        builder.Property(c => c.UserId)
            .HasColumnName("user_id")
            .HasConversion(
                id => id.Value,
                value => UserId.From(value));

        // CredentialId and PublicKey are required but have no maximum length, so the provider's
        // default column size applies.
        builder.Property(c => c.CredentialId)
            .HasColumnName("credential_id")
            .IsRequired();

        builder.Property(c => c.PublicKey)
            .HasColumnName("public_key")
            .IsRequired();

        builder.Property(c => c.SignCount)
            .HasColumnName("sign_count");

        builder.Property(c => c.Name)
            .HasColumnName("name")
            .HasMaxLength(100);

        // AttestationObject is not marked required, so a credential can be saved without it if the
        // property type allows null.
        builder.Property(c => c.AttestationObject)
            .HasColumnName("attestation_object");

        builder.Property(c => c.Aaguid)
            .HasColumnName("aaguid")
            .HasMaxLength(64);

        builder.Property(c => c.CreatedAt)
            .HasColumnName("created_at");

        builder.Property(c => c.LastUsedAt)
            .HasColumnName("last_used_at");

        // The unique index makes an insert fail when the same credential_id is already registered,
        // even under a different user.
        builder.HasIndex(c => c.CredentialId).IsUnique();
        builder.HasIndex(c => c.UserId);
    }
}
