/*
 * Builds one shared, read-only JsonSerializerOptions for writing diagnostics: camel-case names,
 * nulls omitted, relaxed escaping, enums as lowercase kebab-case strings, and diagnostic token
 * structs written as bare strings.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace DallaRen.Installer;

/// <summary>Options for diagnostic CLI output and journal parts.</summary>
public static class DiagnosticJson
{
    /// <summary>Camel-case, null-omitting options with diagnostic token conversion.</summary>
    public static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        // Property names here already follow the camel-case policy, so matching "kind" and "level"
        // drops the Kind and Level members from every type assignable to DiagnosticEvent, while
        // other types keep all their properties.
        options.TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { info =>
        {
            if (!typeof(DiagnosticEvent).IsAssignableFrom(info.Type)) return;
            // ToArray copies the matches first, because removing from info.Properties while
            // enumerating it would fail.
            foreach (var property in info.Properties.Where(
                         p => p.Name is "kind" or "level").ToArray()) info.Properties.Remove(property);
        } } };
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower));
        options.Converters.Add(new TokenConverterFactory());
        options.MakeReadOnly();
        return options;
    }

    private sealed class TokenConverterFactory : JsonConverterFactory
    {
        /// <summary>
        /// Only value types implementing IDiagnosticToken qualify, matching the struct constraint
        /// on TokenConverter.
        /// </summary>
        public override bool CanConvert(Type type) => type.IsValueType &&
            typeof(IDiagnosticToken).IsAssignableFrom(type);
        public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(TokenConverter<>).MakeGenericType(type))!;
    }
    private sealed class TokenConverter<T> : JsonConverter<T> where T : struct, IDiagnosticToken
    {
        /// <summary>
        /// Reading is refused, so these options cannot turn a token back into its struct.
        /// </summary>
        public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            throw new NotSupportedException("Diagnostic tokens are write-only.");
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.Value);
    }
}
