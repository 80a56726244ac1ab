using Newtonsoft.Json;

namespace lorvenor.fenvavo.data.access.APIModels
{
    /// <summary>
    /// Envelope of every server answer; Code repeats the HTTP status code.
    /// </summary>
    public class BaseResponse<T>
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("code")]
        public int Code { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
