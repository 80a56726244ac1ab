/*
 * Result for one uploaded file; with no attributes, its JSON keys are Name and Error.
 */
namespace lorvenor.fenvavo.data.access.APIModels
{
    class UploadFileResponse
    {
        public string Name { get; set; }
        public string Error { get; set; }
    }
}
