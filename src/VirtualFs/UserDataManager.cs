using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using callback.CBFSFilter;
using log4net;
using NonBlocking;
using VirtFsService.Properties;
using VirtFsService.Util;
using VirtFsService.Util.Native;
using VirtFsService.Util.ProfileList;
using AccessRule = System.Security.AccessControl.AccessRule;

namespace VirtFsService.VirtualFs
{
    /// <summary>
    /// Redirects each registered user's AppV and browser profile data into a per-user folder under
    /// the system drive.
    /// </summary>
    public class UserDataManager
    {
        #region Members

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The filter is static, so all instances share one filter and its rules.
        /// </summary>
        private static Cbfilter _appvFilter = new Cbfilter();
        private ProfileInformation _lastProfileInformation;

        #endregion

        #region Constructors

        /// <summary>
        /// Keyed by user SID, ignoring case. Only users whose folders and security were set up in
        /// AddMask are added.
        /// </summary>
        private readonly ConcurrentDictionary<string, ProfileInformation> _userDictionary =
            new ConcurrentDictionary<string, ProfileInformation>(StringComparer.OrdinalIgnoreCase);

        public UserDataManager()
        {
            InitFilter();
        }

        #endregion

        #region Public Methods

        public void InitFilter()
        {
            Logger.Info("Initializing AppV filter.");

            //Setup AppV Filter
            _appvFilter.RuntimeLicense = "YOUR_CBFS_FILTER_RUNTIME_LICENSE";
            _appvFilter.OnReparseFileName += ReparseFileName;
            
            try
            {
                // Timeout is 60 * 1000 ms. A failure is only logged, so the service runs on
                // without reparsing.
                _appvFilter.StartFilter(60 * 1000);
            }
            catch (Exception ex)
            {
                Logger.Warn(String.Format("Error when initializing AppV filter. Error: {0}", ex));
            }

            Logger.Info("AppV filter attached.");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs for each path that matches a mask added by AddMask. NewFileName is left unset on
        /// every early return, so the open goes ahead at the original path.
        /// </summary>
        void ReparseFileName(object sender, CbfilterReparseFileNameEventArgs args)
        {
            string fileName = args.FileName;

            //Try to get originator token.
            long originatorToken = _appvFilter.GetOriginatorToken();
            if (originatorToken == -1)
            {
                Logger.Error("Failed to retrieve process token on reparse.");
                return;
            }

            //Attempt to get user SID from user token.
            string userSid = SessionUtil.GetTokenUserSid(new IntPtr(originatorToken));
            //Attempt to get process name for debugging purposes.
            string processName = _appvFilter.GetOriginatorProcessName();

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Calling process name: " + processName + ".");
            }

            if (String.IsNullOrEmpty(userSid))
            {
                Logger.Warn("Unable to determine user SID based on process token.");
                return;
            }

            //Attempt to look up user based on SID.
            ProfileInformation profileInformation;
            _userDictionary.TryGetValue(userSid, out profileInformation);

            if (profileInformation == null)
            {
                // This shortcut compares paths with case. The full search below ignores case.
                if (_lastProfileInformation != null && fileName.StartsWith(_lastProfileInformation.ProfilePath))
                {
                    //If the profile path matches the previous profile then likely it is the same user, so do no a full search.
                    profileInformation = _lastProfileInformation;
                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Unable to location profile information for user: " + userSid + ". Searching by path match.");
                    }

                    //No profile information is available so attempt to get the correct SID based on path.
                    profileInformation = _userDictionary.Values.FirstOrDefault(v => fileName.StartsWith(v.ProfilePath, StringComparison.OrdinalIgnoreCase));

                    if (profileInformation == null)
                    {
                        Logger.Error("Couldn't locate profile information by path either. Unable to proceed.");
                        return;
                    }
                }

                Logger.Debug("Located profile information by path. Path: " + profileInformation.ProfilePath + ".");
            }

            //Store last known profile information for optimization.
            _lastProfileInformation = profileInformation;

            //Detect if the logic is directed to handle browser data.
            bool isChrome = false;
            // Only one of isChrome and isMsEdge can be set, because the Edge check is skipped when
            // isChrome is true.
            bool isMsEdge = false;

            if (processName.EndsWith("chrome.exe", StringComparison.Ordinal))
            {
                isChrome = true;
            }

            if (!isChrome)
            {
                if (processName.EndsWith("msedge.exe", StringComparison.Ordinal))
                {
                    isMsEdge = true;
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Fixing up path.");
            }

            // The last match of the user name within the profile path's length is used, so a name
            // that also appears earlier in the path, or again under the profile, does not shift the
            // cut. Index 0 is treated as not found.
            int userNameIndex = fileName.ToLower().LastIndexOf(profileInformation.UserName, Math.Min(fileName.Length, profileInformation.ProfilePath.Length) - 1, StringComparison.OrdinalIgnoreCase);
            if (userNameIndex > 0)
            {
                string fromUserName = fileName.Substring(userNameIndex);
                int slashIndex = fromUserName.IndexOf('\\');

                if (slashIndex > 0)
                {
                    //Take the substring from this location and move it to user 'Folders'.
                    string pathUnderUser = fromUserName.Substring(slashIndex);
                    // Keeps the part after the user name folder, starting with its backslash. For
                    // example, ...\Users\bob\AppData\x becomes RedirectPath + \AppData\x.
                    args.NewFileName = RegistryPath.Combine(profileInformation.RedirectPath, pathUnderUser);

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Final path set to: " + args.NewFileName + ".");
                    }
                }
            }
            else
            {
                Logger.Debug("Couldn't locate user: " + profileInformation.UserName + " in string: " + fileName + ".");
            }
        }

        /// <summary>
        /// Adds masks to filter so data access can be handled properly for particular users.
        /// </summary>
        /// <param name="profileInformation">The ProfileInformation of the user handle reparses for.</param>
        public void AddMask(ProfileInformation profileInformation)
        {
            // The long and short (8.3) forms of the profile path each get a mask, because either
            // form can reach the filter.
            string appvMask = StringUtil.CleanTrailingSpecAndSlash(profileInformation.ProfilePath) + "\\AppData*Microsoft\\AppV*";
            string appvShortMask = FsPath.GetShortPath(StringUtil.CleanTrailingSpecAndSlash(profileInformation.ProfilePath)) + "\\AppData*Microsoft\\AppV*";

            Logger.Debug("Profile path given: " + profileInformation.ProfilePath + ".");
            Logger.Debug("Adding AppV reparse mask: " + appvMask + ".");
            AddFilterRule(appvMask);

            Logger.Debug("Adding AppV reparse mask: " + appvShortMask + ".");
            AddFilterRule(appvShortMask);

            if (Settings.Default.HandleBrowserData)
            {
                Logger.Debug("Creating browser data rules for user: " + profileInformation.UserName + ".");

                // The "process|" prefix limits the browser masks to that executable.
                string chromeMask = "chrome.exe|" + StringUtil.CleanTrailingSpecAndSlash(profileInformation.ProfilePath) + "\\*Chrome\\User Data*";
                string chromeShortMask = "chrome.exe|" + FsPath.GetShortPath(StringUtil.CleanTrailingSpecAndSlash(profileInformation.ProfilePath)) + "\\*Chrome\\User Data*";
                Logger.Debug("Adding Chrome reparse mask: " + chromeMask);
                AddFilterRule(chromeMask);
                Logger.Debug("Adding Chrome short reparse mask: " + chromeShortMask + ".");
                AddFilterRule(chromeShortMask);

                string edgeMask = "msedge.exe|" + StringUtil.CleanTrailingSpecAndSlash(profileInformation.ProfilePath) + "\\*Edge\\User Data*";
                string edgeShortMask = "msedge.exe|" + FsPath.GetShortPath(StringUtil.CleanTrailingSpecAndSlash(profileInformation.ProfilePath)) + "\\*Edge\\User Data*";
                Logger.Debug("Adding Chromium Edge reparse mask: " + edgeMask);
                AddFilterRule(edgeMask);
                Logger.Debug("Adding Chromium Edge short reparse mask: " + edgeShortMask + ".");
                AddFilterRule(edgeShortMask);
            }

            Logger.Debug("Looking up user for SID: " + profileInformation.UserSid + ".");
            SecurityIdentifier securityIdentifier = new SecurityIdentifier(profileInformation.UserSid);
            // Translate throws if the SID cannot be mapped. Nothing catches it here, so the
            // exception reaches the caller.
            string userName = securityIdentifier.Translate(typeof(NTAccount)).Value;

            string[] accountParts = userName.Split('\\');
            // Drops the DOMAIN\ prefix, because ReparseFileName searches for the bare name in the
            // path.
            if (accountParts.Length > 1)
            {
                userName = accountParts[1];
                //Modify profile information to have username without user domain if we can.
                profileInformation.UserName = userName;
            }

            if (String.IsNullOrEmpty(userName))
            {
                Logger.Warn("Failed to get username for SID: " + profileInformation.UserSid + ".");
                return;
            }

            Logger.Debug("Username resolved to be: " + userName + ".");

            string systemDrive = Environment.ExpandEnvironmentVariables("%systemdrive%") + "\\";
            Logger.Debug("System drive resolved to be: " + systemDrive + ".");
            profileInformation.SystemDrive = systemDrive;
            string systemDriveVolume = VolumeUtil.GetVolumeName(systemDrive);
            Logger.Debug("Volume name resolved to be: " + systemDriveVolume + ".");

            // The volume name must be longer than 4 characters, because Substring(4) below removes
            // the first 4 characters.
            if (systemDriveVolume.Length <= 4)
            {
                Logger.Error("Couldn't resolve volume for system drive. Cannot proceed.");
                return;
            }

            Logger.Debug("User data directory name: " + Settings.Default.UserDataDirectory + ".");

            string ownerTargetPath = Settings.Default.UserDataDirectory + "\\" + userName;
            string ownerRedirectPath = ownerTargetPath + "\\Folders";
            
            //Determine user AppV target path.
            string appVTargetPath = profileInformation.TargetPath + "\\AppData\\Local\\Microsoft\\AppV";

            //Configure the rest of the path.
            string targetPath = systemDrive + ownerRedirectPath;
            string localAppVTargetPath = targetPath + "\\AppData\\Local\\Microsoft\\AppV";
            string roamingAppVTargetPath = targetPath + "\\AppData\\Roaming\\Microsoft\\AppV";
            string chromeUserDataPath = targetPath + "\\AppData\\Local\\Google\\Chrome\\User Data";
            string edgeUserDataPath = targetPath + "\\AppData\\Local\\Microsoft\\Edge\\User Data";

            // Owner Administrators, group SYSTEM. The DACL is protected from inheritance and gives
            // full access to SYSTEM, Administrators and the user.
            const string sddlFormat = "O:BAG:SYD:PAI(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;FA;;;{0})";

            //The sddl should be the same for all directories.
            string sddl = String.Format(sddlFormat, profileInformation.UserSid);

            Logger.Debug("AppV target path: " + appVTargetPath + ".");
            profileInformation.AppVTargetPath = appVTargetPath;

            // The redirect target is written in volume form without its first 4 characters, which
            // is the form ReparseFileName joins onto.
            profileInformation.RedirectPath = systemDriveVolume.Substring(4) + ownerRedirectPath;
            profileInformation.TargetPath = targetPath;

            try
            {
                // Only the top folder gets the extra ACE. The subfolders inherit from it.
                CreateTargetPath(targetPath, userName, securityIdentifier);
                CreateTargetPath(localAppVTargetPath, userName, securityIdentifier, false);
                CreateTargetPath(roamingAppVTargetPath, userName, securityIdentifier, false);

                if (Settings.Default.HandleBrowserData)
                {
                    Logger.Debug("Handling browser data for user: " + userName + ".");
                    CreateTargetPath(chromeUserDataPath, userName, securityIdentifier, false);
                    CreateTargetPath(edgeUserDataPath, userName, securityIdentifier, false);
                }

                //Set security on main user directory.
                string ownerFullPath = systemDrive + ownerTargetPath;

                Logger.Debug("Setting directory: " + ownerFullPath + " DACL information to SDDL: " + sddl + ".");

                DirectoryInfo directoryInfo = new DirectoryInfo(ownerFullPath);
                DirectorySecurity directorySecurity = new DirectorySecurity();
                directorySecurity.SetSecurityDescriptorSddlForm(sddl);
                Logger.Debug("Set SDDL into security object. Applying to directory.");
                // This replaces the rule that CreateTargetPath added to the owner folder with the
                // fixed SDDL above.
                directoryInfo.SetAccessControl(directorySecurity);

                Logger.Debug("Security information for path: " + ownerFullPath + " set successfully.");

                // The user is registered only after every step succeeds, so a failure leaves
                // reparses for this SID to fall back on path matching.
                _userDictionary.TryAdd(profileInformation.UserSid, profileInformation);
            }
            catch (Exception ex)
            {
                Logger.Error(String.Format("Failed when managing target directory: {0}. Error: {1}", targetPath, ex));
            }
        }

        /// <summary>
        /// Ensures the target path exists, and optionally set security correctly.
        /// </summary>
        /// <param name="targetPath">The path that will be checked and set security for.</param>
        /// <param name="userName">The username to grant access rights for.</param>
        /// <param name="securityIdentifier">The SID of the user to grant access rights for.</param>
        /// <param name="setSecurity">Flag determining whether to set security or not.</param>
        private static void CreateTargetPath(string targetPath, string userName, SecurityIdentifier securityIdentifier, bool setSecurity = true)
        {
            Logger.Debug("Creating directory: " + targetPath + ".");
            DirectoryInfo directoryInfo = Directory.CreateDirectory(targetPath);

            if (!setSecurity)
            {
                //If we don't need to set security then we can return right away.
                return;
            }

            Logger.Debug("Setting security to allow: " + userName + " full control to the path.");
            DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();

            // InheritOnly means the ACE applies to children but not to this folder itself.
            directorySecurity.AddAccessRule(
                new FileSystemAccessRule(
                    securityIdentifier,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.InheritOnly,
                    AccessControlType.Allow));

            directoryInfo.SetAccessControl(directorySecurity);
        }

        /// <summary>
        /// Add filter rules in relation to AppV
        /// </summary>
        /// <param name="pathMask">The path mask that is being handled.</param>
        private void AddFilterRule(string pathMask)
        {
            // A failure is only logged. The remaining masks are still added.
            if (!(_appvFilter.AddFilterRule(pathMask, 0, (long)Operations.Reparse, 0)))
            {
                Logger.Error("Failed to add AppV reparse mask. Unable to handle AppV.");
                return;
            }

            Logger.Debug("Added AppV reparse mask successfully.");
        }

        #endregion
    }
}
