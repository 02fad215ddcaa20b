using System.Text.Json.Serialization;

namespace Belnenex
{
    /// <summary>
    /// Serialized with the "command_type" and "data" names.
    /// </summary>
    [JsonSerializable(typeof(UIMessage))]
    public class UIMessage
    {
        [JsonPropertyName("command_type")]
        public string CommandType { get; set; } = string.Empty;

        /// <summary>
        /// Data has no default, so it is null unless set.
        /// </summary>
        [JsonPropertyName("data")]
        public string Data { get; set; }
    }
}
