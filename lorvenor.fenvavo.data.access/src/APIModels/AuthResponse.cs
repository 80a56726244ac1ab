using Newtonsoft.Json;
using System;

namespace lorvenor.fenvavo.data.access.APIModels
{
    /// <summary>
    /// Answer to a sign-in: the token with its expiry, the user profile and the purchases.
    /// </summary>
    public class AuthResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("code")]
        public int Code { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("token")]
        public string Token { get; set; }
        [JsonProperty("expiration_date")]
        public DateTime ExpirationDate { get; set; }
        [JsonProperty("user")]
        public User User { get; set; }
        [JsonProperty("purchases")]
        public Purchases Purchases { get; set; }
    }
}
