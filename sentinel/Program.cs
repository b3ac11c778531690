using System;
using System.Linq;
using Newtonsoft.Json;
using VirtFsService.Api;
using VirtFsService.Properties;
using VirtFsService.VirtualFs.DiskShadow;

namespace DormeRiaSentinel
{
    /// <summary>
    /// The helper process SentinelDiskShadow starts: it serves the disk shadows it is handed and
    /// answers each line on standard input with one line on standard output. A JSON spec line adds
    /// a shadow ("ok", or "error:..."); "cachekey:", "size:" and "delete:" take a local path;
    /// "blocksize" takes none; "quit", or the end of input, deletes the shadows and ends.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var cacheManager = new FileCacheManager();
            var manager = new DiskShadowManager();
            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                try
                {
                    Console.WriteLine(Answer(manager, cacheManager, line));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error:" + ex.Message.Replace('\r', ' ').Replace('\n', ' '));
                }
            }

            manager.Dispose();
        }

        private static string Answer(DiskShadowManager manager, IFileCacheManager cacheManager, string line)
        {
            if (line.StartsWith("{"))
            {
                var spec = JsonConvert.DeserializeObject<DiskShadowSpec>(line);
                return manager.Add(DiskShadowFactory.CreateDiskShadow(cacheManager, spec)) ? "ok" : "error:" + spec.LocalPath + " is in use";
            }

            if (line == "blocksize")
            {
                return Settings.Default.DiskShadowBlockSizeBytes.ToString();
            }

            var request = line.Split(new[] { ':' }, 2);
            var shadow = manager.List().FirstOrDefault(s => s.LocalPath.Equals(request.Last(), StringComparison.OrdinalIgnoreCase));
            switch (request[0])
            {
                case "cachekey":
                    return shadow?.HashKey;
                case "size":
                    return shadow?.RemoteSize.ToString();
                case "delete":
                    return manager.Delete(request.Last()).ToString();
                default:
                    return "error:unknown request " + line;
            }
        }
    }
}
