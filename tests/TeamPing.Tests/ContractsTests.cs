/*
 * Checks the wire contracts with System.Text.Json. RoomJoinInfo nests snake_case objects and
 * round-trips, and the venue registration types fill defaults for fields that are absent or unset.
 * Two converters write NaN and both infinities as JSON null and read null back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TeamPing.Core.Networking;
using TeamPing.Core.Serialization;
using TeamPing.Models;

namespace TeamPing.Tests;

public class ContractsTests
{
    [Fact]
    public void RoomJoinInfo_RoundTripsWithSnakeCaseNames()
    {
        // The nested initializers have no new, so they set members on instances the properties
        // already hold; those properties must therefore be non-null right after construction.
        var info = new RoomJoinInfo
        {
            RoomId = "r1", JoinCode = "1234567ja",
            SessionProfile = { UserId = "u1", CountryCode = "jp" },
            P2PInfo = { PublicIp = "203.0.113.5", NatType = NatType.Symmetric, UdpTestRttMs = 12.5 },
            PingSnapshot = { AvgPingMs = 21.5, ConnectionType = ConnectionType.Wifi, DnsServers = { "1.1.1.1" } }
        };
        var json = JsonSerializer.Serialize(info);
        using (var doc = JsonDocument.Parse(json))
        {
            var root = doc.RootElement;
            Assert.Equal("1234567ja", root.GetProperty("join_code").GetString());
            Assert.Equal("u1", root.GetProperty("session_profile").GetProperty("user_id").GetString());
            // NatType is expected as a JSON number, so this fails if enums are written as strings.
            Assert.Equal((int)NatType.Symmetric, root.GetProperty("p2p_info").GetProperty("nat_type").GetInt32());
            Assert.Equal(21.5, root.GetProperty("ping_snapshot").GetProperty("avg_ping_ms").GetDouble());
        }
        var back = JsonSerializer.Deserialize<RoomJoinInfo>(json)!;
        Assert.Equal(("r1", "jp", "203.0.113.5", 12.5), (back.RoomId, back.SessionProfile.CountryCode, back.P2PInfo.PublicIp, back.P2PInfo.UdpTestRttMs));
        Assert.Equal((ConnectionType.Wifi, "1.1.1.1"), (back.PingSnapshot.ConnectionType, back.PingSnapshot.DnsServers.Single()));
    }

    [Fact]
    public void VenueRegisterResponse_ReadsSeats()
    {
        var r = JsonSerializer.Deserialize<VenueRegisterResponse>(
            "{\"venue_id\":\"v\",\"seat_count\":1,\"seats\":[{\"seat_key\":\"k\",\"local_ip\":\"192.0.2.4\",\"game_ping_ms\":30,\"age_seconds\":4}]}")!;
        var seat = Assert.Single(r.Seats);
        Assert.Equal(("v", 1), (r.VenueId, r.SeatCount));
        // The JSON carries no gateway_ping_ms, yet GatewayPingMs is expected to be -1, so that
        // default must come from the model when the field is absent.
        Assert.Equal(("k", "192.0.2.4", 30L, -1L, 4), (seat.SeatKey, seat.LocalIp, seat.GamePingMs, seat.GatewayPingMs, seat.AgeSeconds));
    }

    [Fact]
    public void VenueRegisterRequest_Defaults()
    {
        var json = JsonSerializer.Serialize(new VenueRegisterRequest());
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // The next assertion makes sure this equality is not between two empty strings.
        Assert.Equal(VenueSeat.LocalSeatKey, root.GetProperty("seat_key").GetString());
        Assert.False(string.IsNullOrEmpty(VenueSeat.LocalSeatKey));
        Assert.Equal(ExecutionModes.Unknown, root.GetProperty("mode").GetString());
        Assert.Equal(-1, root.GetProperty("gateway_ping_ms").GetInt64());
        Assert.Equal(-1, root.GetProperty("game_ping_ms").GetInt64());
    }

    /// <summary>
    /// Sample has no naming attributes, so its properties appear as Value and Maybe in the JSON.
    /// </summary>
    private sealed class Sample
    {
        [JsonConverter(typeof(DoubleNaNToNullConverter))] public double Value { get; set; }
        [JsonConverter(typeof(NullableDoubleNaNToNullConverter))] public double? Maybe { get; set; }
    }

    [Fact]
    public void NaNSafeConverters_WriteNullAndReadBack()
    {
        Assert.Equal("{\"Value\":null,\"Maybe\":null}", JsonSerializer.Serialize(new Sample { Value = double.NaN, Maybe = double.PositiveInfinity }));
        // Maybe is left unset here, and an unset double? is written as null too.
        Assert.Equal("{\"Value\":null,\"Maybe\":null}", JsonSerializer.Serialize(new Sample { Value = double.NegativeInfinity }));
        // Whole numbers are written without a decimal part, so 2.0 becomes 2.
        Assert.Equal("{\"Value\":1.5,\"Maybe\":2}", JsonSerializer.Serialize(new Sample { Value = 1.5, Maybe = 2 }));

        // Reading null gives NaN for the non-nullable property but null for the nullable one.
        var back = JsonSerializer.Deserialize<Sample>("{\"Value\":null,\"Maybe\":null}")!;
        Assert.True(double.IsNaN(back.Value));
        Assert.Null(back.Maybe);
        var numbers = JsonSerializer.Deserialize<Sample>("{\"Value\":3,\"Maybe\":4}")!;
        Assert.Equal((3.0, (double?)4.0), (numbers.Value, numbers.Maybe));
    }
}
