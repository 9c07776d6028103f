/*
 * Wraps a non-empty Guid as a department identifier compared by value.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Departments;

public sealed class DepartmentId : ValueObject
{
    public Guid Value { get; }

    private DepartmentId(Guid value)
    {
        // New and From both pass through this constructor, so Guid.Empty is refused either way
        // with a DomainException and no DepartmentId holds it.
        if (value == Guid.Empty)
            throw new DomainException("INVALID_DEPARTMENT_ID", "Department ID cannot be empty.");

        Value = value;
    }

    public static DepartmentId New() => new(Guid.NewGuid());
    public static DepartmentId From(Guid value) => new(value);

    /// <summary>
    /// Value is the only component, so two ids with the same Guid compare equal and hash alike.
    /// </summary>
    protected override IEnumerable<object?> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value.ToString();
}
