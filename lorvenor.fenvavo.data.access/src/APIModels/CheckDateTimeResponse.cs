using Newtonsoft.Json;

namespace lorvenor.fenvavo.data.access.APIModels
{
    /// <summary>
    /// Whether the posted clock is within the server's tolerance, and the server's UTC time.
    /// </summary>
    public class CheckDateTimeResponse
    {
        [JsonProperty("is_correct")]
        public bool IsCorrect { get; set; }
        [JsonProperty("current_time")]
        public string CurrentTime { get; set; }
    }
}
