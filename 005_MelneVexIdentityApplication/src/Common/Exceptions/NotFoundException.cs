/*
 * Thrown by a handler when the entity that a request names by id does not exist. The message names
 * the entity type and the key that was looked up.
 */
namespace MelneVex.Identity.Application.Common.Exceptions;

public class NotFoundException : Exception
{
    public string EntityName { get; }
    public object Key { get; }

    public NotFoundException(string entityName, object key)
        : base($"{entityName} with id '{key}' was not found.")
    {
        EntityName = entityName;
        Key = key;
    }
}
