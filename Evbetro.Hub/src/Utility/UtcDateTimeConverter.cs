using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evbetro.Hub.Utility;

/// <summary>
/// Custom JSON converter for DateTime serialization/deserialization with UTC timezone handling.
/// Ensures all JSON timestamps are treated as UTC and displayed in local time.
/// </summary>
public class UtcDateTimeConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// Results come back as Local kind. Write converts Local back with ToUniversalTime, so a
    /// read-then-write round trip keeps the same instant.
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null gives a null string; both parses then fail, so a JsonException is thrown.
        var dateString = reader.GetString();

        // Parse the date string and treat it as UTC (API returns UTC timestamps)
        if (DateTime.TryParse(dateString, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var utcDateTime))
        {
            // Convert to local time for display
            return utcDateTime.ToLocalTime();
        }

        // Fallback to default parsing if the above fails
        if (DateTime.TryParse(dateString, out var localDateTime))
        {
            // Reached only when the invariant UTC parse fails. This parse uses the current
            // culture, and the Kind is whatever parsing produced.
            return localDateTime;
        }

        throw new JsonException($"Unable to parse '{dateString}' as DateTime.");
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // Always ensure we're writing in UTC format for consistency
        var utcValue = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
        // Written month first, on a 12-hour clock with AM/PM and no zone designator. Unspecified
        // values are written without any shift.
        writer.WriteStringValue(utcValue.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
    }
}

/// <summary>
/// Custom JSON converter for nullable DateTime serialization/deserialization with UTC timezone handling.
/// </summary>
public class UtcNullableDateTimeConverter : JsonConverter<DateTime?>
{
    /// <summary>
    /// Unlike the non-nullable converter, an unparsable string yields null instead of throwing.
    /// </summary>
    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        var dateString = reader.GetString();

        // Parse the date string and treat it as UTC
        if (DateTime.TryParse(dateString, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var utcDateTime))
        {
            // Convert to local time for display
            return utcDateTime.ToLocalTime();
        }

        // Fallback to default parsing
        if (DateTime.TryParse(dateString, out var localDateTime))
        {
            return localDateTime;
        }

        return null;
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (!value.HasValue)
        {
            writer.WriteNullValue();
        }
        else
        {
            // Always ensure we're writing in UTC format for consistency
            var utcValue = value.Value.Kind == DateTimeKind.Local ? value.Value.ToUniversalTime() : value.Value;
            // Same text format as the non-nullable converter, so the two read each other's output.
            writer.WriteStringValue(utcValue.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
        }
    }
}
