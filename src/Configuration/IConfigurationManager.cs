using VirtFsService.Model;

namespace VirtFsService.Configuration
{
    /// <summary>
    /// CurrentConfig is shared by the managers that take it, so replacing it affects all of them.
    /// </summary>
    public interface IConfigurationManager
    {
        bool IsTerminalServer { get; set; }
        bool HandleUserData { get; set; }
        ConfigModel CurrentConfig { get; set; }
        void SetCaptureMode(bool enabled, string redirectPath);
    }
}
