/*
 * Wraps any object as a stored entity holding its JSON text, serialized once at construction with
 * shared options.
 */
using Garretor.Entities;
using System.Text.Json;
using System.Text.Json.Converters;

namespace Garretor.Recorders;

public class Record : Entity
{
    private static JsonSerializerOptions _jsonSerializerOptions;

    static Record()
    {
        // Copies the library defaults before adding ByteArrayConverter, so the shared default
        // options stay unchanged.
        _jsonSerializerOptions = new JsonSerializerOptions(JsonExtensions.DefaultOptions);
        _jsonSerializerOptions.Converters.Add(new ByteArrayConverter());
    }

    public Record()
    {

    }

    public Record(object obj)
    {
        Json = obj.ToJson(_jsonSerializerOptions);
    }

    /// <summary>
    /// 记录的Json
    /// </summary>
    public string Json { get; internal set; }

    public override string ToString()
    {
        return $"{CreationTime.Value:yyyy-MM-dd HH:mm:ss} 数据:{Json}";
    }
}
