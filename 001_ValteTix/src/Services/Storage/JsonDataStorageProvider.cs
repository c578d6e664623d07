/*
 * Stores the whole EvtetecData object as one JSON file at the path from AppPaths. Load reads it
 * back, and Save rewrites it in full. Writes go to a temporary file first and are then swapped in,
 * so a failure while writing the content leaves the previous data file untouched.
 */
using System.Text.Json;
using ValteTix.Models;

namespace ValteTix.Services.Storage;

public sealed class JsonDataStorageProvider : IDataStorageProvider
{
    private readonly AppPaths _paths;
    private readonly JsonSerializerOptions _jsonOptions;

    public JsonDataStorageProvider(AppPaths paths, JsonSerializerOptions jsonOptions)
    {
        _paths = paths;
        _jsonOptions = jsonOptions;
    }

    public string ProviderKey => "Json";
    public string DisplayName => "JSON-Dateien";

    public EvtetecData Load()
    {
        if (!File.Exists(_paths.DataFilePath))
            return new EvtetecData();

        var json = File.ReadAllText(_paths.DataFilePath, System.Text.Encoding.UTF8);
        // Deserialize returns null for a file holding the JSON literal null, and that case gives
        // an empty data set, just like a missing file.
        return JsonSerializer.Deserialize<EvtetecData>(json, _jsonOptions) ?? new EvtetecData();
    }

    public void Save(EvtetecData data)
    {
        var json = JsonSerializer.Serialize(data, _jsonOptions);
        WriteTextAtomically(_paths.DataFilePath, json);
    }

    public StorageStatus GetStatus()
        => new()
        {
            ActiveProvider = "Json",
            DataPath = _paths.DataFilePath,
            DataRootPath = _paths.DataRootPath,
            DataSizeBytes = File.Exists(_paths.DataFilePath) ? new FileInfo(_paths.DataFilePath).Length : 0
        };

    public StorageMigrationPreview PreviewMigrationTo(string targetProvider)
        => new()
        {
            SourceProvider = "Json",
            TargetProvider = targetProvider
        };

    private static void WriteTextAtomically(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var directory = Path.GetDirectoryName(path)!;
        // The temp name is hidden and ends in a GUID, so concurrent saves don't collide, and it
        // sits beside the target so Replace or Move stays within one directory.
        var tmp = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(tmp, content, System.Text.Encoding.UTF8);

        if (File.Exists(path))
            File.Replace(tmp, path, null);
        else
            File.Move(tmp, path);
    }
}
