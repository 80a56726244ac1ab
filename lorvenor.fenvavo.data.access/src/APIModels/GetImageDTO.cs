namespace lorvenor.fenvavo.data.access.APIModels
{
    /// <summary>
    /// A downloaded content: the HTTP status code as text, its reason and the bytes.
    /// </summary>
    public class GetImageDTO
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public byte[] Content { get; set; }
    }
}
