using ValteTix.Models;

namespace ValteTix.Services.Storage;

/// <summary>
/// Keeps the whole data set; the store picks one provider by the setting Storage:Provider.
/// </summary>
public interface IDataStorageProvider
{
    string ProviderKey { get; }
    string DisplayName { get; }
    EvtetecData Load();
    void Save(EvtetecData data);
    StorageStatus GetStatus();
    StorageMigrationPreview PreviewMigrationTo(string targetProvider);
}
