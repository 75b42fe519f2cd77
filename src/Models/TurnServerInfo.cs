/*
 * Describes one relay server entry as JSON, giving its address, port, protocol and credentials,
 * plus two flags for whether it was tested and found available.
 */
using System.Text.Json.Serialization;

namespace TeamPing.Models
{
    public sealed class TurnServerInfo
    {
        [JsonPropertyName("host")]
        public string Host { get; set; } = string.Empty;

        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("protocol")]
        public TransportProtocol Protocol { get; set; }

        /// <summary>
        /// Username and Credential have no initializer, so they are null when omitted from the
        /// JSON.
        /// </summary>
        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("credential")]
        public string Credential { get; set; }

        [JsonPropertyName("tested")]
        public bool Tested { get; set; }

        [JsonPropertyName("available")]
        public bool Available { get; set; }
    }
}
