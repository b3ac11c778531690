/*
 * Request naming a file, the icon index inside it, and whether to use large size.
 */
namespace VirtFsService.Api
{
    public class BundleIconRequestModel
    {
        #region Public Properties

        public string FilePath { get; set; }

        public int IconIndex { get; set; }

        public bool LargeIcon { get; set; }

        #endregion Public Properties
    }
}
