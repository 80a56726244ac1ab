namespace lorvenor.fenvavo.data.access.Constants
{
    /// <summary>
    /// Paths relative to the server's base address, which APIProvider reads from the "ApiBaseUrl"
    /// setting. The ones ending in "/" take an id after them.
    /// </summary>
    public static class APIConstants
    {
        public const string BaseUrlSetting = "ApiBaseUrl";
        public const string AuthPath = "auth/login";
        public const string DateTimeCheckURl = "sync/check-datetime";
        public const string SynchPath = "sync";
        public const string SynchPathForDeleted = "sync/deleted";
        public const string SyncImagePath = "sync/upload-image/";
        public const string SyncFilePath = "sync/upload-file/";
        public const string CommitTrans = "sync/commit/";
        public const string RollbackCurrentTrans = "sync/rollback";
        public const string GetImageURl = "sync/image/";
    }
}
