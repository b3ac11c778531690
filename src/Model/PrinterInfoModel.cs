/*
 * Holds a private list of printer entries, reachable only inside the class.
 */
using VirtFsService.CapSupport;
using System.Collections.Generic;

namespace VirtFsService.Model
{
    public class PrinterInfoModel
    {
        private List<PrinterEntry> Printers { get; set; }
    }
}
