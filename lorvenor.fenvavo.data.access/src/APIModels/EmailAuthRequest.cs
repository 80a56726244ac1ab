using Newtonsoft.Json;

namespace lorvenor.fenvavo.data.access.APIModels
{
    /// <summary>
    /// Sign-in credentials, written to JSON with the lower-case keys "email" and "password".
    /// </summary>
    public class EmailAuthRequest
    {
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
