/*
 * Holds immutable license terms: edition, issue and expiry times, an optional user cap and the
 * customer name. Create validates the customer name and the order of the dates before building the
 * object. CommunityDefault builds directly, with no expiry and no cap. IsExpired compares against
 * the current clock on every read, so the same instance can turn expired over time.
 */
using System;

namespace MelneVex.Identity.Domain.Licensing;

/// <summary>
/// Represents license information for the MelneVex Identity Management System.
/// </summary>
public sealed class LicenseInfo
{
    /// <summary>
    /// Gets the product edition.
    /// </summary>
    public ProductEdition Edition { get; }

    /// <summary>
    /// Gets the expiry date of the license.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; }

    /// <summary>
    /// Gets the maximum number of users allowed (null = unlimited).
    /// </summary>
    public int? MaxUsers { get; }

    /// <summary>
    /// Gets the customer name.
    /// </summary>
    public string CustomerName { get; }

    /// <summary>
    /// Gets the issue date of the license.
    /// </summary>
    public DateTimeOffset IssuedAt { get; }

    /// <summary>
    /// Gets whether the license is expired.
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow > ExpiresAt;

    private LicenseInfo(
        ProductEdition edition,
        DateTimeOffset expiresAt,
        int? maxUsers,
        string customerName,
        DateTimeOffset issuedAt)
    {
        Edition = edition;
        ExpiresAt = expiresAt;
        MaxUsers = maxUsers;
        CustomerName = customerName;
        IssuedAt = issuedAt;
    }

    public static LicenseInfo Create(
        ProductEdition edition,
        DateTimeOffset expiresAt,
        int? maxUsers,
        string customerName,
        DateTimeOffset issuedAt)
    {
        // Blank names such as "   " throw ArgumentException, not the DomainException the other
        // types here use; MaxUsers is passed through as given, with null meaning no cap.
        if (string.IsNullOrWhiteSpace(customerName))
            throw new ArgumentException("Customer name cannot be empty", nameof(customerName));
        
        // Equal dates are rejected too, because expiresAt must be strictly later than issuedAt.
        if (expiresAt <= issuedAt)
            throw new ArgumentException("Expiry date must be after issue date", nameof(expiresAt));

        return new LicenseInfo(edition, expiresAt, maxUsers, customerName, issuedAt);
    }

    public static LicenseInfo CommunityDefault()
    {
        // UtcNow can never exceed DateTimeOffset.MaxValue, so IsExpired is always false for this
        // license; IssuedAt is set to the moment of the call.
        return new LicenseInfo(
            ProductEdition.Community,
            DateTimeOffset.MaxValue,
            null,
            "Community",
            DateTimeOffset.UtcNow);
    }
}
