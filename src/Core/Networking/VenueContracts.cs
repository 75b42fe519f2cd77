/*
 * Defines the JSON payloads for session identity, room joining, member listing, synchronization
 * completion and venue registration, with snake_case names fixed through System.Text.Json's
 * JsonPropertyName. RoomJoinInfo nests a SessionProfile, a P2PInfo and a PingSnapshot;
 * RoomJoinResponse carries host candidates and a MemberInfo list, and SynchronizationCompleteEvent
 * embeds another snapshot. Most reference-typed properties start as empty strings, empty lists or
 * new objects, so an object deserialized from JSON that omits a field keeps that initial value
 * instead of null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeamPing.Models;

namespace TeamPing.Core.Networking;

/// <summary>
/// TimestampUtc is filled with the construction time, so a deserialized profile lacking
/// timestamp_utc reports when it was parsed, not when it was sent.
/// </summary>
public sealed class SessionProfile
{
    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("nickname")]
    public string Nickname { get; set; } = string.Empty;

    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; } = string.Empty;

    [JsonPropertyName("country_code")]
    public string CountryCode { get; set; } = string.Empty;

    [JsonPropertyName("os_version")]
    public string OsVersion { get; set; } = string.Empty;

    [JsonPropertyName("timestamp_utc")]
    public DateTimeOffset TimestampUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Nested objects are created eagerly, so serializing a freshly built RoomJoinInfo emits empty
/// sub-objects rather than null.
/// </summary>
public sealed class RoomJoinInfo
{
    [JsonPropertyName("room_id")]
    public string RoomId { get; set; } = string.Empty;

    [JsonPropertyName("join_code")]
    public string JoinCode { get; set; } = string.Empty;

    [JsonPropertyName("session_profile")]
    public SessionProfile SessionProfile { get; set; } = new();

    [JsonPropertyName("p2p_info")]
    public P2PInfo P2PInfo { get; set; } = new();

    [JsonPropertyName("ping_snapshot")]
    public PingSnapshot PingSnapshot { get; set; } = new();
}

/// <summary>
/// Every numeric field defaults to 0, so an unmeasured value cannot be told apart from a zero
/// reading, unlike the -1 convention in VenueRegisterRequest.
/// </summary>
public sealed class PingSnapshot
{
    [JsonPropertyName("timestamp_utc")]
    public DateTimeOffset TimestampUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("avg_ping_ms")]
    public double AvgPingMs { get; set; }

    [JsonPropertyName("min_ping_ms")]
    public double MinPingMs { get; set; }

    [JsonPropertyName("max_ping_ms")]
    public double MaxPingMs { get; set; }

    [JsonPropertyName("jitter_ms")]
    public double JitterMs { get; set; }

    [JsonPropertyName("packet_loss_percent")]
    public double PacketLossPercent { get; set; }

    [JsonPropertyName("connection_type")]
    public ConnectionType ConnectionType { get; set; }

    [JsonPropertyName("isp_name")]
    public string IspName { get; set; } = string.Empty;

    [JsonPropertyName("dns_servers")]
    public List<string> DnsServers { get; set; } = new();

    [JsonPropertyName("mtu")]
    public int Mtu { get; set; }

    [JsonPropertyName("router_ping_ms")]
    public double RouterPingMs { get; set; }
}

/// <summary>
/// The host's candidates and the member list default to empty lists, so callers can iterate them
/// without null checks when the JSON omits them.
/// </summary>
public sealed class RoomJoinResponse
{
    [JsonPropertyName("room_id")]
    public string RoomId { get; set; } = string.Empty;

    [JsonPropertyName("is_host")]
    public bool IsHost { get; set; }

    [JsonPropertyName("host_user_id")]
    public string HostUserId { get; set; } = string.Empty;

    [JsonPropertyName("host_candidates")]
    public List<IceCandidate> HostCandidates { get; set; } = new();

    [JsonPropertyName("members")]
    public List<MemberInfo> Members { get; set; } = new();

    [JsonPropertyName("relay_required")]
    public bool RelayRequired { get; set; }
}

public sealed class MemberInfo
{
    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("nickname")]
    public string Nickname { get; set; } = string.Empty;

    [JsonPropertyName("is_host")]
    public bool IsHost { get; set; }

    [JsonPropertyName("is_connected")]
    public bool IsConnected { get; set; }

    [JsonPropertyName("relay_required")]
    public bool RelayRequired { get; set; }

    /// <summary>
    /// The only nullable snapshot in these payloads: a member entry may arrive without one, so
    /// readers must test for null before using it.
    /// </summary>
    [JsonPropertyName("ping_snapshot")]
    public PingSnapshot? PingSnapshot { get; set; }
}

/// <summary>
/// SyncMode carries a SynchronizeType value, and the embedded snapshot records connection quality
/// at the time synchronization is reported.
/// </summary>
public sealed class SynchronizationCompleteEvent
{
    [JsonPropertyName("room_id")]
    public string RoomId { get; set; } = string.Empty;

    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("sync_mode")]
    public SynchronizeType SyncMode { get; set; }

    [JsonPropertyName("ping_snapshot")]
    public PingSnapshot PingSnapshot { get; set; } = new();

    [JsonPropertyName("timestamp_utc")]
    public DateTimeOffset TimestampUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// ヴェニュー参加時の登録リクエスト
/// </summary>
public sealed class VenueRegisterRequest
{
    /// <summary>シート識別キー</summary>
    [JsonPropertyName("seat_key")]
    public string SeatKey { get; set; } = TeamPing.Models.VenueSeat.LocalSeatKey;

    /// <summary>
    /// Defaults to an empty string like the other text fields, so a request without host
    /// deserializes to empty rather than null.
    /// </summary>
    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    /// <summary>ローカル IPv4</summary>
    [JsonPropertyName("local_ip")]
    public string LocalIp { get; set; } = string.Empty;

    /// <summary>ゲートウェイアドレス</summary>
    [JsonPropertyName("gateway")]
    public string Gateway { get; set; } = string.Empty;

    /// <summary>実行モード</summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = ExecutionModes.Unknown;

    /// <summary>ゲートウェイへの Ping 値（ms）。"-1" は計測未対応またはタイムアウト</summary>
    [JsonPropertyName("gateway_ping_ms")]
    public long GatewayPingMs { get; set; } = -1L;

    /// <summary>ゲーム（VRChat 等）への Ping 値（ms）。"-1" は計測未対応またはタイムアウト</summary>
    [JsonPropertyName("game_ping_ms")]
    public long GamePingMs { get; set; } = -1L;

    /// <summary>クライアントのバージョン</summary>
    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; } = string.Empty;
}
