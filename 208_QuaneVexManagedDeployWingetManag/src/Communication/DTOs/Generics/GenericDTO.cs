using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs.Generics;

/// <summary>
/// A generic class containing helper methods for all DTO implementations.
/// </summary>
public abstract class GenericDTO
{
    /// <summary>
    /// Serializes the current instance into a JSON string representation.
    /// </summary>
    /// <returns>A JSON string that represents the serialized object.</returns>
    public override string ToString()
    {
        // New options are built on every call. Property-level JsonConverter attributes override
        // the camel-case converter listed here. UnicodeRanges.All lets non-ASCII text be written
        // without escaping, and null members are omitted everywhere.
        JsonSerializerOptions options = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            Converters =
            {
                new JsonStringEnumConverter(namingPolicy: JsonNamingPolicy.CamelCase, allowIntegerValues: true)
            },
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.All)
        };

        return JsonSerializer.Serialize(this, GetType(), options);
    }
}
