namespace VirtFsService.Model
{
    /// <summary>
    /// The live configuration shared through IConfigurationManager.
    /// </summary>
    public class ConfigModel
    {
        public bool AppstreamMode { get; set; }
        public bool HandleUserData { get; set; }
        public bool CaptureMode { get; set; }
        public string RedirectPath { get; set; }
    }
}
