/*
 * Thrown when a domain rule is broken: a stable machine-readable code and a message that can be
 * shown to the user as it is.
 */
namespace MelneVex.Identity.Domain.Common;

public class DomainException : Exception
{
    public string Code { get; }

    public DomainException(string code, string message) : base(message)
    {
        Code = code;
    }

    public DomainException(string message) : this("DOMAIN_ERROR", message) { }
}
