/*
 * Mount result giving the child VHD's mount path and a CAP file path.
 */
namespace VirtFsService.Api
{
    public class BundleMountResponseModel
    {
        #region Public Properties

        public string ChildVhdMountPath { get; set; }

        public string CapFilePath { get; set; }

        #endregion Public Properties
    }
}
