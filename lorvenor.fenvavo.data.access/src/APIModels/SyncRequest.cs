/*
 * Request body naming the device and, optionally, the last sync date. Neither constructor sets
 * Data, so it stays null until it is assigned.
 */
using Newtonsoft.Json;

namespace lorvenor.fenvavo.data.access.APIModels
{
    class SyncRequest
    {
        [JsonProperty("last_sync_date")]
        public string LastSyncDate { get; set; }
        [JsonProperty("device_id")]
        public string DeviceID { get; set; }
        [JsonProperty("data")]
        public SyncDataDTO Data { get; set; }

        public SyncRequest(string deviceID, string lastSyncDate) {
            DeviceID = deviceID;
            LastSyncDate = lastSyncDate;
        }
        public SyncRequest(string deviceID)
        {
            DeviceID = deviceID;
        }
    }
}
