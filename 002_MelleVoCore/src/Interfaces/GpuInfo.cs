namespace MelleVo.Core.Interfaces;

/// <summary>One graphics device, as <see cref="ISystemInfoService.GetGpuDevices"/> lists it.</summary>
public class GpuInfo
{
    public string Name { get; init; } = "";
    public string Vendor { get; init; } = "";
    public long MemoryBytes { get; init; }
}
