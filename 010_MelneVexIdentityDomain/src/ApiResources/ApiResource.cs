/*
 * A protected API that OAuth clients may request access to (the api_resources table): a unique
 * lower-case name, an optional display name and description, and its creation time. The handlers
 * fill it with an object initializer and change its fields in place, so the setters are public.
 */
namespace MelneVex.Identity.Domain.ApiResources;

public class ApiResource
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
