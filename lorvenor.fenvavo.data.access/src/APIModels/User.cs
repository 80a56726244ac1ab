/*
 * Maps a user account from JSON: id, role, name parts, contact details and specialty. FullName is
 * read as its own field and is never built here from FirstName, LastName or PatronymicName.
 */
using Newtonsoft.Json;

namespace lorvenor.fenvavo.data.access.APIModels
{
    public class User{
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        [JsonProperty("last_name")]
        public string LastName { get; set; }

        [JsonProperty("full_name")]
        public string FullName { get; set; }

        [JsonProperty("patronymic_name")]
        public string PatronymicName { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("specialty")]
        public string Specialty { get; set; }
    }
}
