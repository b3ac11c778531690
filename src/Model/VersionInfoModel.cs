/*
 * Holds product name and version. The constructor fills in a fixed product name and leaves Version
 * null.
 */
namespace VirtFsService.Model
{
    public class VersionInfoModel
    {
        public string ProductName { get; set; }
        public string Version { get; set; }
        public VersionInfoModel()
        {
            ProductName = "Flexapp";
        }
    }
}
