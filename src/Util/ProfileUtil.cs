using Microsoft.Win32;

namespace VirtFsService.Util
{
    /// <summary>
    /// Reads user profile locations from the machine's profile list.
    /// </summary>
    public static class ProfileUtil
    {
        private const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

        /// <summary>
        /// The profile folder of the user with this SID, from the ProfileImagePath value under
        /// ProfileList\&lt;sid&gt;, with environment variables expanded, for example
        /// "C:\Users\bob". Null when the user has no profile entry.
        /// </summary>
        public static string GetUserProfilePath(string userSid)
        {
            if (string.IsNullOrEmpty(userSid))
            {
                return null;
            }

            using (var profileKey = Registry.LocalMachine.OpenSubKey(ProfileListKey + "\\" + userSid))
            {
                return profileKey?.GetValue("ProfileImagePath") as string;
            }
        }
    }
}
