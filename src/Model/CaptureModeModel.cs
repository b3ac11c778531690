namespace VirtFsService.Model
{
    /// <summary>
    /// Body of PUT /api/capturemode.
    /// </summary>
    public class CaptureModeModel
    {
        public bool Enabled { get; set; }
        public string RedirectPath { get; set; }
        public bool Flush { get; set; }
    }
}
