/*
 * Maps one JSON flag, aptosphoto; a missing key leaves it false.
 */
using Newtonsoft.Json;

namespace lorvenor.fenvavo.data.access.APIModels
{
    public class Purchases
    {
        [JsonProperty("aptosphoto")]
        public bool Aptosphoto { get; set; }
    }
}
