/*
 * Body of a redeem request, holding a code and an optional machine id.
 */
using System.Text.Json.Serialization;

namespace TeamPing.Core.Licensing;

public sealed class RedeemRequest
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("machine_id")] public string? MachineId { get; set; }
}
