/*
 * Holds the service's ConfigModel together with terminal-server and user-data flags;
 * SetCaptureMode writes the capture flag and redirect path into the current model.
 */
using VirtFsService.Model;

namespace VirtFsService.Configuration
{
    public class ConfigurationManager : IConfigurationManager
    {
        public bool IsTerminalServer { get; set; }
        public bool HandleUserData { get; set; }
        public ConfigModel CurrentConfig { get; set; } = new ConfigModel();

        public ConfigurationManager(bool isTerminalServer = false)
        {
            IsTerminalServer = isTerminalServer;
        }

        public ConfigurationManager(ConfigModel configModel, bool isTerminalServer = false)
        {
            IsTerminalServer = isTerminalServer;
            CurrentConfig = configModel;
            // Only this constructor copies HandleUserData from the model, and the other
            // constructor leaves it false; a null configModel throws here.
            HandleUserData = configModel.HandleUserData;
        }

        public void SetCaptureMode(bool enabled, string redirectPath)
        {
            CurrentConfig.CaptureMode = enabled;
            CurrentConfig.RedirectPath = redirectPath;
        }
    }
}
