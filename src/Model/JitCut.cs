/*
 * Groups a list of shortcuts with package path, VHD path and mount folder, user SID, target binary
 * and arguments, and the sessions allowed to use them. AllowedSessions starts as [-1], meaning all
 * sessions. AddSession and RemoveAllowedSession change it under one static lock shared by every
 * instance.
 */
using System.Collections.Generic;

namespace VirtFsService.Model
{
    public class JitCut
    {


        private static readonly object LockObject = new object();
        public string Id { get; set; }
        public List<ShortCutInfo> Shortcuts { get; set; } = new List<ShortCutInfo>();

        public string PackagePath { get; set; }

        public string VhdMountDir { get; set; }

        public string VhdPath { get; set; }

        public List<int> AllowedSessions { get; set; } = new List<int> {-1};

        public string UserSid { get; set; }

        public string TargetBinary { get; set; }

        public string TargetArgs { get; set; }


        public JitCut()
        {
            Id = System.Guid.NewGuid().ToString();
        }

        public void AddSession(int session)
        {
            lock (LockObject)
            {
                if (session == -1)
                {
                    AllowedSessions.Clear();
                    AllowedSessions.Add(-1);
                    return;
                }

                // Adding a specific session drops the all-sessions marker and always allows
                // session 0, so from [-1], adding 2 gives [0, 2].
                if (AllowedSessions.Contains(-1))
                    AllowedSessions.Remove(-1);
                if (!AllowedSessions.Contains(0))
                    AllowedSessions.Add(0);
                if (!AllowedSessions.Contains(session))
                    AllowedSessions.Add(session);
            }
        }

        public bool RemoveAllowedSession(int session)
        {
            lock (LockObject)
            {
                return AllowedSessions.Remove(session);
            }
        }

    }
}
