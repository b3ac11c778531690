using System.Collections.Generic;

namespace VirtFsService.CapSupport
{
    /// <summary>
    /// StartProcessing comes first, then Process* once per entry, then CompleteProcessing last.
    /// </summary>
    public interface ICapProcessor
    {
        List<MapEntry> MapEntries { get; set; }
        List<PrinterDriverEntry> PrinterDriverEntries { get; set; }
        List<PrinterEntry> PrinterEntries { get; set; }
        List<RegistryEntry> RegEntries { get; set; }
        List<ServiceEntry> ServiceEntries { get; set; }
        void CompleteProcessing();
        void ProcessMap(MapEntry me);
        void ProcessPrinter(PrinterEntry pe);
        void ProcessPrinterDriver(PrinterDriverEntry pde);
        void ProcessRegistry(RegistryEntry re);
        void ProcessService(ServiceEntry se);
        void StartProcessing(string capFile, CapMetadata metadata);
    }
}
