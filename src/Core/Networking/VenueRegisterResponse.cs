/*
 * Maps the server's JSON reply when a venue is registered: the venue id, a seat count and a list
 * of seats. Each seat carries its host, local IP, gateway, mode, two ping figures and an age in
 * seconds.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;


namespace TeamPing.Core.Networking;


public sealed class VenueSeatDto
{
    [JsonPropertyName("seat_key")] public string SeatKey { get; set; } = string.Empty;
    [JsonPropertyName("host")] public string Host { get; set; } = string.Empty;
    [JsonPropertyName("local_ip")] public string LocalIp { get; set; } = string.Empty;
    [JsonPropertyName("gateway")] public string Gateway { get; set; } = string.Empty;
    [JsonPropertyName("mode")] public string Mode { get; set; } = string.Empty;
    /// <summary>
    /// Both pings stay -1 when the JSON omits them, which keeps them distinct from a real 0 ms
    /// reading.
    /// </summary>
    [JsonPropertyName("gateway_ping_ms")] public long GatewayPingMs { get; set; } = -1;
    [JsonPropertyName("game_ping_ms")] public long GamePingMs { get; set; } = -1;
    [JsonPropertyName("age_seconds")] public int AgeSeconds { get; set; }
}

public sealed class VenueRegisterResponse
{
    [JsonPropertyName("venue_id")] public string VenueId { get; set; } = string.Empty;
    [JsonPropertyName("seat_count")] public int SeatCount { get; set; }
    [JsonPropertyName("seats")] public List<VenueSeatDto> Seats { get; set; } = new();
}
