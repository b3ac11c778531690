namespace VirtFsService.Notification
{
    /// <summary>
    /// A process that started or exited.
    /// </summary>
    public class ProcessChange
    {
        public int Id { get; set; }
        public int SessionId { get; set; }

        /// <summary>
        /// The executable's file name, for example "notepad.exe".
        /// </summary>
        public string Name { get; set; }

        public string FullPath { get; set; }
        public ProcessChangeType Type { get; set; }
    }
}
