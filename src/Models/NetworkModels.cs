/*
 * Plain data models that System.Text.Json reads and writes under fixed snake_case names, so
 * renaming a C# property leaves the wire format alone but changing an attribute string breaks it.
 * P2PInfo is the aggregate: it nests a list of IceCandidate, one ClockSyncInfo, one
 * FirewallCheckResult, one RelayEndpoint, and lists of StunServerInfo and TurnServerInfo.
 * TraceRouteResult separately holds an ordered list of TraceHop. Property initializers decide what
 * a missing JSON field becomes: an empty string or list, a fresh object, a set default, or null
 * where there is no initializer.
 */
using System.Text.Json.Serialization;

namespace TeamPing.Models;

/// <summary>
/// ICE 候选地址。
/// </summary>
public sealed class IceCandidate
{
    [JsonPropertyName("candidate_type")]
    public IceCandidateType CandidateType { get; set; }

    [JsonPropertyName("local_ip")]
    public string LocalIp { get; set; } = string.Empty;

    [JsonPropertyName("local_port")]
    public int LocalPort { get; set; }

    [JsonPropertyName("public_ip")]
    public string PublicIp { get; set; } = string.Empty;

    [JsonPropertyName("public_port")]
    public int PublicPort { get; set; }

    [JsonPropertyName("protocol")]
    public TransportProtocol Protocol { get; set; }

    /// <summary>
    /// Priority is unsigned 64-bit, so a negative JSON number or one above ulong.MaxValue makes
    /// deserialization throw rather than wrap.
    /// </summary>
    [JsonPropertyName("priority")]
    public ulong Priority { get; set; }

    [JsonPropertyName("foundation")]
    public string Foundation { get; set; } = string.Empty;

    [JsonPropertyName("nat_type")]
    public NatType NatType { get; set; }

    [JsonPropertyName("nat_score")]
    public double NatScore { get; set; }

    [JsonPropertyName("is_ipv6")]
    public bool IsIpv6 { get; set; }

    [JsonPropertyName("supports_tcp_holepunching")]
    public bool SupportsTcpHolepunching { get; set; }

    [JsonPropertyName("is_stun_discovered")]
    public bool IsStunDiscovered { get; set; }

    /// <summary>
    /// Unlike the other strings here, RelayServer has no initializer, so it is null when the JSON
    /// omits it and code reading it must check for null.
    /// </summary>
    [JsonPropertyName("relay_server")]
    public string RelayServer { get; set; }
}

/// <summary>
/// 时钟同步信息。
/// </summary>
public sealed class ClockSyncInfo
{
    [JsonPropertyName("offset_ms")]
    public double OffsetMs { get; set; }

    [JsonPropertyName("round_trip_time_ms")]
    public double RoundTripTimeMs { get; set; }

    [JsonPropertyName("is_synchronized")]
    public bool IsSynchronized { get; set; }

    /// <summary>
    /// If this field is absent, LastSyncUtc keeps default(DateTimeOffset), year 1 at offset zero,
    /// and not the current time.
    /// </summary>
    [JsonPropertyName("last_sync_utc")]
    public DateTimeOffset LastSyncUtc { get; set; }
}

/// <summary>
/// 防火墙/端口检查结果。
/// </summary>
public sealed class FirewallCheckResult
{
    [JsonPropertyName("udp_status")]
    public PortCheckStatus UdpStatus { get; set; }

    [JsonPropertyName("tcp_status")]
    public PortCheckStatus TcpStatus { get; set; }

    /// <summary>
    /// The list starts empty, so an absent "tested_ports" yields zero entries rather than null; an
    /// explicit JSON null still sets null.
    /// </summary>
    [JsonPropertyName("tested_ports")]
    public List<int> TestedPorts { get; set; } = new();

    /// <summary>
    /// Message has no initializer and stays null when not sent.
    /// </summary>
    [JsonPropertyName("message")]
    public string Message { get; set; }
}

/// <summary>
/// Relay 中继服务端点。
/// </summary>
public sealed class RelayEndpoint
{
    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; set; }

    /// <summary>
    /// Token defaults to an empty string, so an absent token reads as "" rather than null.
    /// </summary>
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [JsonPropertyName("is_using_relay")]
    public bool IsUsingRelay { get; set; }
}

/// <summary>
/// Traceroute 路由跳信息。
/// </summary>
public sealed class TraceHop
{
    [JsonPropertyName("hop_index")]
    public int HopIndex { get; set; }

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = string.Empty;

    [JsonPropertyName("ip_address")]
    public string IpAddress { get; set; } = string.Empty;

    [JsonPropertyName("avg_rtt_ms")]
    public double AvgRttMs { get; set; }

    [JsonPropertyName("min_rtt_ms")]
    public double MinRttMs { get; set; }

    [JsonPropertyName("max_rtt_ms")]
    public double MaxRttMs { get; set; }

    [JsonPropertyName("role")]
    public HopRole Role { get; set; }

    /// <summary>
    /// PopCode has no initializer, so it is null for hops where none was set, while Hostname,
    /// IpAddress and RawLine fall back to empty strings.
    /// </summary>
    [JsonPropertyName("pop_code")]
    public string PopCode { get; set; }

    [JsonPropertyName("raw_line")]
    public string RawLine { get; set; } = string.Empty;
}

/// <summary>
/// Traceroute 路由路径识别结果。
/// </summary>
public sealed class TraceRouteResult
{
    [JsonPropertyName("target_ip")]
    public string TargetIp { get; set; } = string.Empty;

    /// <summary>
    /// Both detected PoP fields stay null when absent, which keeps "not detected" apart from
    /// TargetIp's empty-string default.
    /// </summary>
    [JsonPropertyName("detected_pop_name")]
    public string DetectedPopName { get; set; }

    [JsonPropertyName("detected_pop_region")]
    public string DetectedPopRegion { get; set; }

    [JsonPropertyName("hops")]
    public List<TraceHop> Hops { get; set; } = new();
}

/// <summary>
/// P2P 节点完整信息。
/// </summary>
public sealed class P2PInfo
{
    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("nickname")]
    public string Nickname { get; set; } = string.Empty;

    /// <summary>
    /// RoomId is null when absent, unlike the other identity strings, which default to "".
    /// </summary>
    [JsonPropertyName("room_id")]
    public string RoomId { get; set; }

    [JsonPropertyName("is_host")]
    public bool IsHost { get; set; }

    [JsonPropertyName("host_user_id")]
    public string HostUserId { get; set; } = string.Empty;

    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; } = string.Empty;

    [JsonPropertyName("os_version")]
    public string OsVersion { get; set; } = string.Empty;

    [JsonPropertyName("local_ip_list")]
    public List<string> LocalIpList { get; set; } = new();

    [JsonPropertyName("local_port")]
    public int LocalPort { get; set; }

    [JsonPropertyName("public_ip")]
    public string PublicIp { get; set; } = string.Empty;

    [JsonPropertyName("public_port")]
    public int PublicPort { get; set; }

    [JsonPropertyName("nat_type")]
    public NatType NatType { get; set; }

    [JsonPropertyName("nat_score")]
    public double NatScore { get; set; }

    /// <summary>
    /// SupportsUdp and SupportsTcp default to true, so a payload that omits them is read as
    /// supporting both transports.
    /// </summary>
    [JsonPropertyName("supports_udp")]
    public bool SupportsUdp { get; set; } = true;

    [JsonPropertyName("supports_tcp")]
    public bool SupportsTcp { get; set; } = true;

    /// <summary>
    /// Being nullable, an absent RTT stays null and is distinct from a measured 0 ms.
    /// </summary>
    [JsonPropertyName("udp_test_rtt_ms")]
    public double? UdpTestRttMs { get; set; }

    [JsonPropertyName("can_host")]
    public bool CanHost { get; set; }

    [JsonPropertyName("candidates")]
    public List<IceCandidate> Candidates { get; set; } = new();

    /// <summary>
    /// ClockSync, Firewall and Relay start as new instances, so nested reads do not hit null when
    /// the JSON omits them, unless the JSON sends an explicit null.
    /// </summary>
    [JsonPropertyName("clock_sync")]
    public ClockSyncInfo ClockSync { get; set; } = new();

    [JsonPropertyName("firewall")]
    public FirewallCheckResult Firewall { get; set; } = new();

    [JsonPropertyName("relay")]
    public RelayEndpoint Relay { get; set; } = new();

    [JsonPropertyName("supports_ipv6")]
    public bool SupportsIpv6 { get; set; }

    [JsonPropertyName("local_ipv6_list")]
    public List<string> LocalIpv6List { get; set; } = new();

    /// <summary>
    /// PublicIpv6 has no initializer and is null when absent, while the IPv4 PublicIp defaults to
    /// "".
    /// </summary>
    [JsonPropertyName("public_ipv6")]
    public string PublicIpv6 { get; set; }

    [JsonPropertyName("supports_tcp_holepunching")]
    public bool SupportsTcpHolepunching { get; set; }

    /// <summary>实际探测到可用的 STUN 服务器列表。</summary>
    [JsonPropertyName("stun_servers")]
    public List<StunServerInfo> StunServers { get; set; } = new();

    /// <summary>实际探测到可用的 TURN 服务器列表。</summary>
    [JsonPropertyName("turn_servers")]
    public List<TurnServerInfo> TurnServers { get; set; } = new();

    /// <summary>当前 NAT 穿越策略优先级。</summary>
    [JsonPropertyName("nat_traversal_strategy")]
    public List<string> NatTraversalStrategy { get; set; } = new();

    /// <summary>基于 NAT 类型和候选者评估的 P2P 成功概率（0.0~1.0）。</summary>
    [JsonPropertyName("p2p_success_probability")]
    public double P2pSuccessProbability { get; set; }

    /// <summary>
    /// The default is taken when the object is constructed; on deserialization without this field
    /// it becomes the moment of deserializing, not a sent value.
    /// </summary>
    [JsonPropertyName("last_updated_utc")]
    public DateTimeOffset LastUpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// STUN 服务器信息。
/// </summary>
public sealed class StunServerInfo
{
    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("tested")]
    public bool Tested { get; set; }

    /// <summary>
    /// RttMs and the two discovered fields are nullable, so a server without results keeps them
    /// null rather than 0 or "".
    /// </summary>
    [JsonPropertyName("rtt_ms")]
    public double? RttMs { get; set; }

    [JsonPropertyName("discovered_public_ip")]
    public string? DiscoveredPublicIp { get; set; }

    [JsonPropertyName("discovered_public_port")]
    public int? DiscoveredPublicPort { get; set; }
}
