using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeamPing.Core.Serialization;

/// <summary>
/// Converts doubles that aren't finite (NaN / Infinity) to JSON null rather than
/// crashing <see cref="Utf8JsonWriter"/> with
/// "The value could not be written because it is not a valid JSON value".
/// </summary>
public sealed class DoubleNaNToNullConverter : JsonConverter<double>
{
    /// <summary>
    /// A JSON null reads back as NaN, so a value written by this converter round-trips to a
    /// non-finite double rather than failing.
    /// </summary>
    public override double Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Null ? double.NaN : reader.GetDouble();

    public override void Write(
        Utf8JsonWriter writer,
        double value,
        JsonSerializerOptions options)
    {
        // Utf8JsonWriter throws on NaN and both infinities, so all three are written as null.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteNumberValue(value);
    }
}

public sealed class NullableDoubleNaNToNullConverter : JsonConverter<double?>
{
    public override double? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        double value = reader.GetDouble();
        // A finite-only rule for reading too, so a nullable property never holds NaN or Infinity
        // after deserialisation.
        return double.IsNaN(value) || double.IsInfinity(value) ? null : value;
    }

    public override void Write(
        Utf8JsonWriter writer,
        double? value,
        JsonSerializerOptions options)
    {
        // Null, NaN and both infinities all collapse to JSON null, so the three cannot be told
        // apart after writing.
        if (value is null || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteNumberValue(value.Value);
    }
}
