namespace MelleVo.Core.Interfaces
{
    /// <summary>
    /// Service for getting system information for hardware profiling.
    /// </summary>
    public interface ISystemInfoService
    {
        /// <summary>
        /// Gets the operating system name.
        /// </summary>
        string GetOSName();

        /// <summary>
        /// Gets the operating system version.
        /// </summary>
        Version GetOSVersion();

        /// <summary>
        /// Gets the processor name.
        /// </summary>
        string GetProcessorName();

        /// <summary>
        /// Gets the number of logical processors.
        /// </summary>
        int GetLogicalProcessorCount();

        /// <summary>
        /// Gets the total system memory in bytes.
        /// </summary>
        long GetTotalMemory();

        /// <summary>
        /// Gets the available/free system memory in bytes.
        /// </summary>
        long GetAvailableMemory();

        /// <summary>
        /// Gets list of GPU devices.
        /// </summary>
        IReadOnlyList<GpuInfo> GetGpuDevices();

        /// <summary>
        /// Gets the machine name.
        /// </summary>
        string GetMachineName();

        /// <summary>
        /// Gets a unique machine identifier.
        /// </summary>
        string GetMachineId();

        /// <summary>
        /// Checks if running with administrator privileges.
        /// </summary>
        bool IsAdministrator();

        /// <summary>
        /// Gets the runtime identifier (e.g., win-x64).
        /// </summary>
        string GetRuntimeIdentifier();
    }
}
