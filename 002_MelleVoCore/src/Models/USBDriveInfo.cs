namespace MelleVo.Core.Models;

/// <summary>A mounted removable drive that a wallet control file can be written to or read from.</summary>
public class USBDriveInfo
{
    public string Path { get; set; } = "";
    public string Label { get; set; } = "";
    public long FreeSpaceMB { get; set; }
    public bool IsWritable { get; set; }
    public string DisplayName => string.IsNullOrEmpty(Label) ? Path : $"{Label} ({Path})";
}
