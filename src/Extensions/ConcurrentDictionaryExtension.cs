/*
 * Keeps a set of allowed session ids in a dictionary whose keys equal their values, where key -1
 * means every session.
 */
using System.Collections.Concurrent;

namespace VirtFsService.Extensions {
    
    public  static class ConcurrentDictionaryExtension
    {
        public static void AddSession(this ConcurrentDictionary<int, int> dictionary, int session)
        {
            
            // -1 means all
            if (session == -1)
            {
                dictionary.Clear();
                dictionary.TryAdd(-1, -1);
                return;
            }

            // remove all
            dictionary.TryRemove(-1, out _);

            // allow system
            dictionary.TryAdd(0, 0);

            // Example: from {-1}, adding 3 gives {0, 3}, and adding -1 afterwards resets it to
            // {-1}. Adding an id that is already present changes nothing.
            dictionary.TryAdd(session, session);
        }

        public static bool RemoveSession(this ConcurrentDictionary<int, int> dictionary, int session)
        {
            return dictionary.TryRemove(session, out _);
        }
    }
}
