/*
 * Wraps a non-empty Guid as a user identifier compared by value; New generates one, From and
 * FromString rebuild one, and all three reject Guid.Empty.
 */
using System;
using System.Collections.Generic;
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Users;

public sealed class UserId : ValueObject
{
    public Guid Value { get; }

    private UserId(Guid value)
    {
        if (value == Guid.Empty)
            throw new DomainException("INVALID_USER_ID", "User ID cannot be empty.");

        Value = value;
    }

    public static UserId New() => new(Guid.NewGuid());
    public static UserId From(Guid value) => new(value);
    /// <summary>
    /// Guid.Parse throws for text that is not a Guid, before the empty check runs.
    /// </summary>
    public static UserId FromString(string value) => new(Guid.Parse(value));

    protected override IEnumerable<object?> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value.ToString();
}
