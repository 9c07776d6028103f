/*
 * Wraps a non-empty Guid as a tenant identifier compared by value; Tenant.Create obtains one
 * through New.
 */
using System;
using System.Collections.Generic;
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Tenants;

public sealed class TenantId : ValueObject
{
    public Guid Value { get; }

    private TenantId(Guid value)
    {
        if (value == Guid.Empty)
            throw new DomainException("INVALID_TENANT_ID", "Tenant ID cannot be empty.");

        Value = value;
    }

    public static TenantId New() => new(Guid.NewGuid());
    public static TenantId From(Guid value) => new(value);
    /// <summary>
    /// Guid.Parse throws on malformed text; the text of Guid.Empty parses and then fails the empty
    /// check with INVALID_TENANT_ID.
    /// </summary>
    public static TenantId FromString(string value) => new(Guid.Parse(value));

    protected override IEnumerable<object?> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value.ToString();
}
