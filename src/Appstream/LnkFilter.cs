using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VirtFsService.Appstream
{
    /// <summary>
    /// Appstream doesn't allow for there to be hierarchical entries (nested folders within Start Programs folder) in the start menu
    /// at the application entry level (each file there must directly represent an executable app), so we need to filter those custom
    /// entries out before using it to update Appstream.
    /// </summary>
    public class LnkFilter
    {
        private static readonly log4net.ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns either the desktop entries alone or the start-menu entries that are not too
        /// deeply nested. In the second case, entries are removed from initialList itself.
        /// </summary>
        public static List<Tuple<string, int>> FilterList(String startDir, List<Tuple<string, int>> initialList)
        {
            // There is a special case where we want to see if there are paths that match the desktop path
            // and return those exclusively because there are some tenants that rely on including the desktop
            // contents in Appstream upon session creation.
            List<Tuple<string, int>> toReturn = initialList.FindAll(l => l.Item1.ToUpper().Contains("DESKTOP"));
            if (toReturn.Any())
            {
                return toReturn;
            }
            initialList.RemoveAll(s =>
            {
                if (!s.Item1.StartsWith(startDir, StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Debug($"Item: {s.Item1} does not appear to be in the start menu. Filtering it out.");
                    return true;
                }
                string trimmed = s.Item1.Substring(startDir.Length);
                // Counts the backslashes after startDir. For example, "\Programs\Vendor\App.lnk"
                // has 3 and is kept, while a fourth level of nesting has 4 and is removed. Whether
                // the first backslash is counted depends on whether startDir ends with one.
                if (trimmed.Count(c => c == '\\') > 3)
                {
                    Logger.Debug($"Item: {s.Item1} is too deep in the start menu (ex. start\\programs\\company\\additionalstuff). Filtering it out.");
                    return true;
                }
                return false;
            });
            
            return initialList;
        }
    }
}
