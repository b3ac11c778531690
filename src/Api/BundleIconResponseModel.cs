/*
 * Response carrying the extracted icon as raw bytes.
 */
namespace VirtFsService.Api
{
    public class BundleIconResponseModel
    {
        #region Public Properties

        public byte[] IconBytes { get; set; }

        #endregion Public Properties
    }
}
