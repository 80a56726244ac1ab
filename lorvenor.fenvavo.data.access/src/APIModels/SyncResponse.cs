/*
 * The server's reply to a sync call, with a success flag, code, message and the files the server
 * still requires.
 */
using Newtonsoft.Json;
using System;

namespace lorvenor.fenvavo.data.access.APIModels
{
    public class SyncResponse
    {
        [JsonProperty("sync_id")]
        public String SyncID { get; set; }

        /// <summary>
        /// Parsed into the SyncStatus enum here, while SyncDataDTO keeps the status as a string.
        /// </summary>
        [JsonProperty("sync_status")]
        public SyncStatus SyncStatus { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public String Message { get; set; }

        [JsonProperty("required_files")]
        public String[] RequiredFiles { get; set; }
    }
}
