/*
 * Thrown by a handler when a request would create a duplicate of something that must be unique
 * (an email, a username, a provider name). Code is machine-readable, the message can be shown.
 */
namespace MelneVex.Identity.Application.Common.Exceptions;

public class ConflictException : Exception
{
    public string Code { get; }

    public ConflictException(string code, string message) : base(message)
    {
        Code = code;
    }
}
