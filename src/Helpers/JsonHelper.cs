/*
 * Holds the single set of JSON options used for API traffic. It also provides thin serialise and
 * deserialise wrappers that fall back to those options when the caller passes none. All DateTime
 * values go through a converter that writes round-trip text.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SchoolBell.Windows.Helpers;

/// <summary>
/// Central JSON options. The API ships snake_case names; datetimes are written in round-trip ("o") form.
/// </summary>
public static class JsonHelper
{
    public static readonly JsonSerializerOptions ApiOptions = CreateApiOptions();

    /// <summary>
    /// Case-insensitive matching lets payloads in other casings still bind. Properties whose value
    /// is null are omitted when writing.
    /// </summary>
    private static JsonSerializerOptions CreateApiOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new DateTimeConverter()
        }
    };

    private sealed class DateTimeConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// Parsing is left to the reader's ISO 8601 handling, so the custom behaviour applies only
        /// to writing.
        /// </summary>
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.GetDateTime();

        // Round-trip ("o") form; callers should pass UTC (DateTime.UtcNow / .ToUniversalTime())
        // so the value carries the "Z" suffix.
        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("o"));
    }

    /// <summary>
    /// A null options argument selects ApiOptions, so callers get snake_case names unless they pass
    /// their own options.
    /// </summary>
    public static string Serialize<T>(T value, JsonSerializerOptions? options = null) =>
        JsonSerializer.Serialize(value, options ?? ApiOptions);

    public static T? Deserialize<T>(string json, JsonSerializerOptions? options = null) =>
        JsonSerializer.Deserialize<T>(json, options ?? ApiOptions);

    public static ValueTask<T?> DeserializeAsync<T>(
        Stream stream,
        JsonSerializerOptions? options = null,
        CancellationToken cancellationToken = default) =>
        JsonSerializer.DeserializeAsync<T>(stream, options ?? ApiOptions, cancellationToken);
}
