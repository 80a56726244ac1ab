/*
 * Names the images and files needed for one sync id, as plain strings rather than the Guid arrays
 * used in SyncDataDTO.
 */
using Newtonsoft.Json;

namespace lorvenor.fenvavo.data.access.APIModels
{
    class UploadFilesDTO
    {
        [JsonProperty("sync_id")]
        public string SyncID { get; set; }

        [JsonProperty("required_images")]
        public string[] RequiredImages { get; set; }
        [JsonProperty("required_files")]
        public string[] RequiredFiles { get; set; }
    }
}
