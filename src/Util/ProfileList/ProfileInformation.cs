namespace VirtFsService.Util.ProfileList
{
    /// <summary>
    /// One user's profile and the folders the AppV and browser data redirect uses for that user.
    /// </summary>
    public class ProfileInformation
    {
        public string UserSid { get; set; }

        /// <summary>
        /// The user name without its domain once the SID has been resolved.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// The user's profile folder, for example "C:\Users\bob".
        /// </summary>
        public string ProfilePath { get; set; }

        /// <summary>
        /// The system drive with a trailing backslash, for example "C:\".
        /// </summary>
        public string SystemDrive { get; set; }

        /// <summary>
        /// The folder on the system drive that holds the user's redirected data.
        /// </summary>
        public string TargetPath { get; set; }

        /// <summary>
        /// TargetPath in volume form, the form reparsed file names are joined onto.
        /// </summary>
        public string RedirectPath { get; set; }

        public string AppVTargetPath { get; set; }
    }
}
