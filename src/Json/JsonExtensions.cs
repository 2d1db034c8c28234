using System.Text.Encodings.Web;

namespace System.Text.Json;

public static class JsonExtensions
{
    /// <summary>
    /// Leaves non-ASCII text as written, so a filter typed as the user types it matches the stored
    /// JSON text.
    /// </summary>
    public static JsonSerializerOptions DefaultOptions { get; } = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Serializes obj by its runtime type.
    /// </summary>
    public static string ToJson(this object obj, JsonSerializerOptions options)
    {
        return JsonSerializer.Serialize(obj, obj.GetType(), options);
    }
}
