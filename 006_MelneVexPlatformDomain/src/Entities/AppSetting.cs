/*
 * One stored application setting: a unique key and its text value.
 */
namespace MelneVex.Platform.Domain.Entities;

public class AppSetting
{
    public int Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
