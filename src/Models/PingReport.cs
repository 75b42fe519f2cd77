/*
 * Carries one client's measurement snapshot for a room, serialized to JSON with the snake_case
 * names given by JsonPropertyName. It groups latency, jitter, loss and load figures over a
 * measurement window, details of the network connection, and ping times to several hops along the
 * route to the game server.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeamPing.Models
{
    public sealed class PingReport
    {
        [JsonPropertyName("user_id")]
        public string UserId { get; set; } = string.Empty;

        [JsonPropertyName("room_id")]
        public string RoomId { get; set; } = string.Empty;

        /// <summary>
        /// Set to the current UTC time at construction, so JSON without a timestamp keeps that
        /// value instead of a zero date.
        /// </summary>
        [JsonPropertyName("timestamp")]
        public DateTimeOffset TimestampUtc { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Defaults to 10 seconds when the value is neither set nor present in the JSON.
        /// </summary>
        [JsonPropertyName("measure_window_sec")]
        public int MeasureWindowSeconds { get; set; } = 10;

        /// <summary>
        /// Holds the average even though its JSON name is ping_ms.
        /// </summary>
        [JsonPropertyName("ping_ms")]
        public double AvgPingMs { get; set; }

        [JsonPropertyName("min_ping_ms")]
        public double MinPingMs { get; set; }

        [JsonPropertyName("max_ping_ms")]
        public double MaxPingMs { get; set; }

        [JsonPropertyName("jitter_ms")]
        public double JitterMs { get; set; }

        [JsonPropertyName("packet_loss_percent")]
        public double PacketLossPercent { get; set; }

        [JsonPropertyName("cpu_usage_percent")]
        public double CpuUsagePercent { get; set; }

        [JsonPropertyName("ram_usage_percent")]
        public double RamUsagePercent { get; set; }

        [JsonPropertyName("clock_offset_ms")]
        public double ClockOffsetMs { get; set; }

        // ── 네트워크 정보 ──

        [JsonPropertyName("connection_type")]
        public ConnectionType ConnectionType { get; set; }

        [JsonPropertyName("isp")]
        public string IspName { get; set; } = string.Empty;

        [JsonPropertyName("country")]
        public string CountryCode { get; set; } = string.Empty;

        [JsonPropertyName("region")]
        public string Region { get; set; } = string.Empty;

        [JsonPropertyName("dns_servers")]
        public List<string> DnsServers { get; set; } = new();

        [JsonPropertyName("mtu")]
        public int Mtu { get; set; }

        // ── 경로 분리 지표 ──

        [JsonPropertyName("router_ping_ms")]
        public double RouterPingMs { get; set; }

        /// <summary>
        /// Read together with the router, point-of-presence and game server pings, these values
        /// show at which hop along the route the delay grows.
        /// </summary>
        [JsonPropertyName("isp_gateway_ping_ms")]
        public double IspGatewayPingMs { get; set; }

        [JsonPropertyName("regional_pop_ping_ms")]
        public double RegionalPopPingMs { get; set; }

        [JsonPropertyName("riot_pop_ping_ms")]
        public double RiotPopPingMs { get; set; }

        [JsonPropertyName("game_server_ping_ms")]
        public double GameServerPingMs { get; set; }

        [JsonPropertyName("game_server_ip")]
        public string GameServerIp { get; set; } = string.Empty;

        /// <summary>
        /// Unlike most string properties here, this one, the next one, rec_code and nickname have
        /// no initializer, so they stay null when absent from the JSON.
        /// </summary>
        [JsonPropertyName("riot_pop_name")]
        public string RiotPopName { get; set; }

        [JsonPropertyName("riot_pop_region")]
        public string RiotPopRegion { get; set; }

        /// <summary>
        /// Null when the JSON omits it or when nothing assigns it.
        /// </summary>
        [JsonPropertyName("trace_route")]
        public TraceRouteResult? TraceRoute { get; set; }

        [JsonPropertyName("using_relay")]
        public bool UsingRelay { get; set; }

        [JsonPropertyName("active_protocol")]
        public TransportProtocol ActiveProtocol { get; set; }

        [JsonPropertyName("rec_code")]
        public string RecommendationCode { get; set; }

        [JsonPropertyName("nickname")]
        public string Nickname { get; set; }
    }
}
