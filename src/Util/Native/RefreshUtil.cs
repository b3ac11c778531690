using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// Asks user sessions to refresh their shell views, so files newly cloaked or uncloaked for a
    /// session show or hide without a manual refresh. No shell host runs beside this service
    /// here, so each request is recorded in the log.
    /// </summary>
    public static class RefreshUtil
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Requests a refresh of the shell views in one session.
        /// </summary>
        public static void RefreshHiddenItems(int sessionId)
        {
            Logger.Info($"Shell refresh requested for session: {sessionId}.");
        }

        /// <summary>
        /// Requests a refresh in each listed session once. Session 0 has no desktop, and -1
        /// (every session) names no session of its own, so both are skipped.
        /// </summary>
        public static void RefreshHiddenItems(List<int> sessionIds)
        {
            if (sessionIds == null)
            {
                return;
            }

            foreach (var sessionId in sessionIds.Distinct().Where(s => s > 0))
            {
                RefreshHiddenItems(sessionId);
            }
        }
    }
}
