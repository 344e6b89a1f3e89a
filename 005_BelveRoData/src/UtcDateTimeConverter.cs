/*
 * Converts every stored DateTime in both directions. On write it rejects non-UTC values and trims
 * them to whole microseconds. On read it stamps the Kind as Utc.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace BelveRo.Data;

/// <summary>
/// Every DateTime in the save is UTC, and every DateTime leaving it is a UTC Kind: Sqlite
/// holds the ticks, and the provider hands them back as Unspecified, which serialises
/// without a zone marker and reads as local time in the browser. Nothing local belonged in
/// the save to begin with.
/// 
/// Stored values are clipped to whole microseconds, so a value reads back the same as it
/// was written and serialises the same way every time.
/// </summary>
internal sealed class UtcDateTimeConverter() : ValueConverter<DateTime, DateTime>(
    v => EnsureUtc(v),
    v => DateTime.SpecifyKind(v, DateTimeKind.Utc))
{
    public static DateTime EnsureUtc(DateTime value)
    {
        // A default DateTime passes even though its Kind is Unspecified, and it is stored as
        // MinValue with a Utc Kind.
        if (value.Kind != DateTimeKind.Utc && value != default)
            throw new InvalidOperationException(
                $"Refusing to store non-UTC time {value:o} (Kind={value.Kind}).");
        // With 10 ticks per microsecond, ticks ending in 1237 lose 7 and end in 1230.
        return new DateTime(value.Ticks - (value.Ticks % TimeSpan.TicksPerMicrosecond),
            DateTimeKind.Utc);
    }
}
