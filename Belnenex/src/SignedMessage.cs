using System.Text.Json.Serialization;

namespace Belnenex
{
    /// <summary>
    /// Wire names are set with System.Text.Json attributes; Newtonsoft ignores them.
    /// </summary>
    public sealed class SignedMessage
    {
        [JsonPropertyName("command")]
        public string Command { get; set; }
        [JsonPropertyName("cmd_payload")]
        public string Payload { get; set; }
        /// <summary>
        /// Sent on the wire as "ts".
        /// </summary>
        [JsonPropertyName("ts")]
        public long Timestamp { get; set; }
        [JsonPropertyName("nonce")]
        public string Nonce { get; set; }
        [JsonPropertyName("sig")]
        public string Signature { get; set; }
    }
}
