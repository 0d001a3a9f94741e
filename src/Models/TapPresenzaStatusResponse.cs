/*
 * Deserializes clock state: whether clocked in, earlier clock-ins left open and their dates, and
 * the latest clock times. The dates list starts empty when absent.
 */
using System.Text.Json.Serialization;

namespace TapPresenza.Models;

public sealed class TapPresenzaStatusResponse
{
    [JsonPropertyName("isClockedIn")]
    public bool IsClockedIn { get; set; }

    [JsonPropertyName("hasClockInNotClosed")]
    public bool HasClockInNotClosed { get; set; }

    [JsonPropertyName("clockInNotClosedDates")]
    public List<DateTime> ClockInNotClosedDates { get; set; } = new();

    [JsonPropertyName("latestClockInDateTime")]
    public DateTime? LatestClockInDateTime { get; set; }

    [JsonPropertyName("latestClockOutDateTime")]
    public DateTime? LatestClockOutDateTime { get; set; }
}
