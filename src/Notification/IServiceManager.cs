using VirtFsService.Util.Native;

namespace VirtFsService.Notification
{
    /// <summary>
    /// Same members in the same order as Util.Native.ServiceBootFlag; keep both enums matched when
    /// editing either one.
    /// </summary>
    public enum ServiceBootFlag
    {
        Start,
        SystemStart,
        AutoStart,
        DemandStart,
        Disabled
    };

    public interface IServiceManager
    {
        void Uninstall(string serviceName);
        bool ServiceIsInstalled(string serviceName);
        /// <summary>
        /// This overload takes the boot flag from this namespace, not Util.Native.
        /// </summary>
        void Install(string serviceName, string displayName, ServiceBootFlag serviceBootFlag, string fileName);
        void InstallAndStart(string serviceName, string displayName, string fileName);
        void StartService(string serviceName);
        void StopService(string serviceName);
        ServiceState GetServiceStatus(string serviceName);
    }
}
