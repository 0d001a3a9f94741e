/*
 * Shared JSON options that match property names regardless of case.
 */
using System.Text.Json;

namespace TapPresenza.Services;

internal static class ApiJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
