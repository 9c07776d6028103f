/*
 * GetAsync returns a non-nullable Settings, a single record rather than a list.
 */
namespace MelneVex.Identity.Domain.Settings;

public interface ISettingsRepository
{
    Task<Settings> GetAsync(CancellationToken cancellationToken = default);
    void Add(Settings settings);
    void Update(Settings settings);
}
