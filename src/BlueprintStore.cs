// Reads the saved structures, one JSON file each, from the plugin's config folder.
using System.Text.Json;

namespace SaveStructure;

internal sealed class BlueprintStore
{
    /// <summary>
    /// Blueprint and SavedPiece hold public fields, which System.Text.Json skips unless
    /// IncludeFields is set.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };
    private readonly string folder;

    internal BlueprintStore(string folder) => this.folder = folder;

    internal List<Core.Blueprint> Load()
    {
        var blueprints = new List<Core.Blueprint>();
        if (!Directory.Exists(folder)) return blueprints;
        // Ordinal name order gives the same load order on every machine.
        foreach (var file in Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal))
        {
            // A file that fails to read or parse is logged as a warning and skipped; the others
            // still load.
            try
            {
                var blueprint = JsonSerializer.Deserialize<Core.Blueprint>(File.ReadAllText(file), Options);
                // The file name replaces any Id given in the JSON.
                blueprint.Id = Path.GetFileNameWithoutExtension(file);
                blueprints.Add(blueprint);
            }
            catch (Exception ex) { SaveStructurePlugin.Instance.Warn($"Could not read '{file}': {ex.Message}"); }
        }
        return blueprints;
    }
}
