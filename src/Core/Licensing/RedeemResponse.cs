/*
 * Result of a redeem call, read from JSON with snake_case names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeamPing.Core.Licensing;

public sealed class RedeemResponse
{
    /// <summary>
    /// A missing ok key leaves Ok false, and a missing days key leaves Days at zero.
    /// </summary>
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; set; }
    [JsonPropertyName("days")] public int Days { get; set; }
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}
