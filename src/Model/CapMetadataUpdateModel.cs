using VirtFsService.CapSupport;

namespace VirtFsService.Model
{
    /// <summary>
    /// Body of PUT /api/capmetadata.
    /// </summary>
    public class CapMetadataUpdateModel
    {
        public string CapFilePath { get; set; }
        public CapMetadata Metadata { get; set; }
    }
}
