/*
 * Pairs a command line with a CapFile string; both are plain settable properties.
 */
namespace VirtFsService.Model
{
    public class StartupCommandModel
    {
        public string CommandLine { get; set; }
        public string CapFile { get; set; }
    }
}
