using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Helper;

/// <summary>
/// Builds the local settings file from the embedded defaults and loads it with "default"
/// placeholders removed.
/// </summary>
public static class ManagedDeployLocalConfigHelper
{
    private const string MDDefaultConfigResource = "QuaneVex.ManagedDeploy.WingetManagementService.Assets.ManagedDeployConfig.json";
    private const string ManagedDeployOptionsKey = "ManagedDeployOptions";

    /// <summary>
    /// Creates or updates the ManagedDeployConfig.json file at the given path.
    ///
    /// The ManagedDeployOptions section is replaced with the default configuration, keeping the existing values
    /// of those properties that are part of the default configuration.
    /// </summary>
    /// <param name="path">The path to the configuration file to construct in this manner.</param>
    public static void CreateOrUpdateLocalConfig(string path)
    {
        var defaultContent = ReadEmbeddedResource(MDDefaultConfigResource);
        // An empty string is returned when the resource is missing, so Parse throws here and the
        // method fails before writing anything.
        var defaultConfig = JsonNode.Parse(defaultContent)!;

        JsonNode? mergedConfig = null;
        JsonNode? existingConfig = null;
        
        if (File.Exists(path))
        {
            try
            {
                existingConfig = JsonNode.Parse(File.ReadAllText(path));
            }
            catch
            {
                // If existing config is invalid, we'll overwrite it.
            }
        }

        try
        {
            if (existingConfig is not null)
            {
                mergedConfig = existingConfig.DeepClone();

                // The section is rebuilt from the defaults so new keys appear and keys no longer
                // in the defaults are dropped; sections outside ManagedDeployOptions are kept as
                // they are.
                mergedConfig[ManagedDeployOptionsKey] = defaultConfig[ManagedDeployOptionsKey]!.DeepClone();

                var mergedManagedDeploy = mergedConfig[ManagedDeployOptionsKey]!.AsObject();
                var existingDeploy = existingConfig[ManagedDeployOptionsKey]?.AsObject() ?? new JsonObject();

                // Only keys present in the defaults are copied back, e.g. existing {A:1,Old:2}
                // with defaults {A:0,B:5} becomes {A:1,B:5}.
                foreach (var (key, value) in existingDeploy)
                {
                    if (mergedManagedDeploy.ContainsKey(key))
                    {
                        mergedManagedDeploy[key] = value?.DeepClone();
                    }
                }
            }
        }
        catch
        {
            // If existing config structure is invalid, we'll overwrite it.
            mergedConfig = JsonNode.Parse(defaultContent)!;
        }

        mergedConfig ??= defaultConfig.DeepClone();
        
        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };
        
        File.WriteAllText(path, mergedConfig.ToJsonString(options));
    }

    /// <summary>
    /// Adds a JSON configuration stream to the builder after removing all properties with the string value "default" from the file
    /// </summary>
    /// <param name="path">Path to the JSON configuration file to add</param>
    public static void AddJsonFileWithFilteredDefaults(this IConfigurationBuilder configuration, string path)
    {
        using var originalStream = File.OpenRead(path);
        // The filtered stream is left open because AddJsonStream reads it on Build, not
        // immediately.
        var filteredStream = FilterJsonDefaults(originalStream);
        configuration.AddJsonStream(filteredStream);
    }

    private static Stream FilterJsonDefaults(Stream jsonStream)
    {
        using var reader = new StreamReader(jsonStream);
        var originalContent = reader.ReadToEnd();
        var node = JsonNode.Parse(originalContent);

        if (node == null)
        {
            // A file containing the literal null adds an empty source.
            return Stream.Null;
        }

        Filter(node);

        var filteredContent = node.ToJsonString();
        return new MemoryStream(Encoding.UTF8.GetBytes(filteredContent));
    }

    /// <summary>
    /// Recursively removes object properties that have the string value "default".
    /// </summary>
    private static void Filter(JsonNode? n)
    {
        switch (n)
        {
            case JsonObject obj:
                // Only exact string "default" values are removed, letting a config value fall
                // through to an earlier configuration source; a number or a "Default" is kept.
                var keysToRemove = obj.Where(kv => kv.Value is JsonValue v && v.TryGetValue<string>(out var s) && s == "default")
                    .Select(kv => kv.Key)
                    .ToList();

                foreach (var key in keysToRemove)
                {
                    obj.Remove(key);
                }

                // Removal is done first from a collected list because changing the object while
                // enumerating it would throw.
                foreach (var property in obj)
                {
                    Filter(property.Value);
                }

                break;

            case JsonArray arr:
                foreach (var item in arr)
                {
                    Filter(item);
                }

                break;
        }
    }

    private static string ReadEmbeddedResource(string resourceName)
    {
        using var stream = typeof(ManagedDeployLocalConfigHelper).Assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            return string.Empty;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
