/*
 * Serializes an operator id and a latitude/longitude pair under the fixed JSON names given in the
 * attributes.
 */
using System.Text.Json.Serialization;

namespace TapPresenza.Models;

public sealed class TapPresenzaClockRequest
{
    [JsonPropertyName("idOperatore")]
    public int IdOperatore { get; set; }

    [JsonPropertyName("latitude")]
    public decimal Latitude { get; set; }

    [JsonPropertyName("longitude")]
    public decimal Longitude { get; set; }
}
