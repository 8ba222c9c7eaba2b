/*
 * Converts DateTime to and from a JSON number array. The reader takes numbers until the closing
 * bracket. The seventh element holds nanoseconds, which map to 100-nanosecond ticks both ways, so
 * anything finer than 100 ns is lost.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrisaVan.Converters;

/// <summary>
/// Liest und schreibt ein Datum in Feldform: [Jahr, Monat, Tag, Stunde, Minute, Sekunde, Nanosekunden],
/// die Zeitangaben dürfen fehlen.
/// </summary>
public class ArrayDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException($"Datum als Feld erwartet, gelesen: {reader.TokenType}");
        }

        var teile = new List<int>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            // GetInt32 throws on any element that is not a number fitting an int.
            teile.Add(reader.GetInt32());
        }

        if (teile.Count < 3)
        {
            throw new JsonException($"Datum braucht mindestens Jahr, Monat und Tag, gelesen: {teile.Count} Werte");
        }

        // Missing hour, minute, second or nanoseconds count as 0, so a three-value array yields
        // midnight of that day.
        int Teil(int i) => i < teile.Count ? teile[i] : 0;
        // Nanoseconds become ticks by dividing by 100: 123456789 ns gives 1234567 ticks.
        return new DateTime(teile[0], teile[1], teile[2], Teil(3), Teil(4), Teil(5))
            .AddTicks(Teil(6) / 100);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.Year);
        writer.WriteNumberValue(value.Month);
        writer.WriteNumberValue(value.Day);
        writer.WriteNumberValue(value.Hour);
        writer.WriteNumberValue(value.Minute);
        writer.WriteNumberValue(value.Second);
        // This is the inverse of reading: 1234567 ticks past the second are written as 123456700.
        writer.WriteNumberValue((int)(value.Ticks % TimeSpan.TicksPerSecond) * 100);
        writer.WriteEndArray();
    }
}
