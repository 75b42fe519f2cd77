/*
 * Holds timestamps, cached version and download details, and redemption data, serialized under the
 * snake_case JSON names the attributes fix.
 */
using System.Text.Json.Serialization;

namespace TeamPing.Core.Licensing;

public sealed class GateCacheState
{
    /// <summary>
    /// FirstRunUtc and MaxSeenUtc are not nullable, so a missing key leaves DateTimeOffset's
    /// default value.
    /// </summary>
    [JsonPropertyName("first_run_utc")] public DateTimeOffset FirstRunUtc { get; set; }
    [JsonPropertyName("max_seen_utc")] public DateTimeOffset MaxSeenUtc { get; set; }
    /// <summary>
    /// The nullable values below stay null until something sets them, so readers must handle null.
    /// </summary>
    [JsonPropertyName("cached_min_version")] public string? CachedMinVersion { get; set; }
    [JsonPropertyName("cached_expires_at")] public DateTimeOffset? CachedExpiresAt { get; set; }
    [JsonPropertyName("cached_latest_version")] public string? CachedLatestVersion { get; set; }
    [JsonPropertyName("cached_download_url")] public string? CachedDownloadUrl { get; set; }
    [JsonPropertyName("cached_sha256")] public string? CachedSha256 { get; set; }
    [JsonPropertyName("cached_download_page_url")] public string? CachedDownloadPageUrl { get; set; }
    [JsonPropertyName("cached_message")] public string? CachedMessage { get; set; }
    [JsonPropertyName("personal_expires_at")] public DateTimeOffset? PersonalExpiresAt { get; set; }
    [JsonPropertyName("redeemed_code")] public string? RedeemedCode { get; set; }
}
