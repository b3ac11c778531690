/*
 * Mount request pairing a process id with a VHD path and a child VHD path.
 */
namespace VirtFsService.Api
{
    public class BundleMountRequestModel
    {
        #region Public Properties

        public int Pid { get; set; }

        public string VhdPath { get; set; }

        public string ChildVhdPath { get; set; }

        #endregion Public Properties
    }
}
