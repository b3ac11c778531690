/*
 * Per-CAP record of allowed session ids, associated LNK paths, startup commands and a free-text
 * state that starts as "Playing Back"; collections start empty.
 */
using System.Collections.Generic;
using VirtFsService.Model;

namespace VirtFsService.Api
{
    public class ActiveCapInfo
    {
        public List<int> AllowedSessions { get; set; } = new List<int>();
        public List<string> LnkFiles { get; set; } = new List<string>();
        public string CapFilePath { get; set; } = "";
        public List<StartupCommandModel> StartupCommands { get; set; } = new List<StartupCommandModel>();
        public string State { get; set; } = "Playing Back";
    }
}
