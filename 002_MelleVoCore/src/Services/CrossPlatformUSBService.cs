/*
 * Lists removable drives as USBDriveInfo and, on Linux and macOS, finds plugged-in partitions that
 * are not mounted and mounts them with external tools. GetRemovableDrives picks candidate roots
 * per OS, then probes each one; a failed probe gives 0 MB or not writable rather than an error.
 * The unmounted lists compare what the kernel or diskutil reports against the current mount table.
 * The Try methods hand the chosen device to pkexec or diskutil through Run, and their error text
 * is what Run captured; the manual instructions cover the case where mounting fails.
 */
using System.Diagnostics;
using MelleVo.Core.Models;

namespace MelleVo.Core.Services;

/// <summary>
/// Finds removable drives for the USB export and import of wallet control files: mounts under
/// /media/&lt;user&gt; and /run/media/&lt;user&gt; on Linux, /Volumes on macOS, removable drives on Windows.
/// Offers to mount a plugged-in drive that is not mounted yet.
/// </summary>
public static class CrossPlatformUSBService
{
    public static List<USBDriveInfo> GetRemovableDrives()
    {
        IEnumerable<string> roots;
        // Windows counts only removable drives that are ready. macOS skips entries under /Volumes
        // that are symbolic links. Linux reads both the /media and /run/media folders of the
        // current user.
        if (OperatingSystem.IsWindows())
            roots = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady).Select(d => d.RootDirectory.FullName);
        else if (OperatingSystem.IsMacOS())
            roots = SubFolders("/Volumes").Where(v => new DirectoryInfo(v).LinkTarget == null);
        else
            roots = SubFolders(Path.Combine("/media", Environment.UserName))
                .Concat(SubFolders(Path.Combine("/run/media", Environment.UserName)));

        // The label is the root's last folder name, with any trailing separator removed first; a
        // root with no name left, such as the Windows root "E:\", keeps its whole path.
        return roots.Select(root => new USBDriveInfo
        {
            Path = root,
            Label = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } name ? name : root,
            FreeSpaceMB = FreeSpaceMB(root),
            IsWritable = IsWritable(root),
        }).ToList();
    }

    /// <summary>Partitions of USB disks (/dev/sdX1, ...) that are plugged in but not mounted.</summary>
    public static List<string> GetLinuxUnmountedUSBDevices()
    {
        var found = new List<string>();
        try
        {
            // Read once; a device counts as mounted only when "/dev/<name> " appears, and the
            // trailing space keeps sdb1 from matching sdb10.
            string mounts = File.ReadAllText("/proc/mounts");
            foreach (string block in SubFolders("/sys/block"))
            {
                string device = Path.GetFileName(block);
                bool removable = File.Exists(Path.Combine(block, "removable")) && File.ReadAllText(Path.Combine(block, "removable")).Trim() == "1";
                bool usb = (new DirectoryInfo(block).LinkTarget ?? "").Contains("/usb", StringComparison.Ordinal);
                // A disk qualifies when its removable flag is 1 or its sysfs link runs through a
                // usb node.
                if (!removable && !usb) continue;
                // Partitions are the subfolders whose names start with the disk's name, such as
                // sdb1 under sdb; a disk with none is checked as a whole.
                var partitions = SubFolders(block).Select(Path.GetFileName).Where(p => p!.StartsWith(device, StringComparison.Ordinal)).ToList();
                foreach (string part in partitions.Count > 0 ? partitions! : new List<string> { device })
                    if (!mounts.Contains("/dev/" + part + " ", StringComparison.Ordinal))
                        found.Add("/dev/" + part);
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("USB", "Listing USB devices failed", ex);
        }
        return found;
    }

    /// <summary>Mounts <paramref name="device"/> under /media/&lt;user&gt; with the administrator's consent (pkexec).</summary>
    public static bool TryMountWithPkexec(string device, out string error)
    {
        string mountPoint = Path.Combine("/media", Environment.UserName, Path.GetFileName(device));
        // Device and mount point reach the script as $0 and $1 instead of being spliced into the
        // command text, and mkdir -p creates the mount point before mounting.
        return Run("pkexec", new[] { "sh", "-c", "mkdir -p \"$1\" && mount \"$0\" \"$1\"", device, mountPoint }, out error);
    }

    public static string GetLinuxManualMountInstructions() =>
        "1. Plug in the USB drive.\n" +
        "2. Find it with:  lsblk\n" +
        $"3. Mount it with:  sudo mkdir -p /media/{Environment.UserName}/usb && sudo mount /dev/sdX1 /media/{Environment.UserName}/usb\n" +
        "   (replace sdX1 with the partition lsblk shows)\n" +
        "4. Open this dialog again.";

    /// <summary>Partitions of external disks (disk2s1, ...) that macOS has not mounted.</summary>
    public static List<string> GetMacUnmountedDisks()
    {
        var found = new List<string>();
        if (!Run("diskutil", new[] { "list", "external", "physical" }, out string listing)) return found;
        Run("mount", Array.Empty<string>(), out string mounted);
        foreach (string line in listing.Split('\n'))
        {
            // The identifier is the last column of each diskutil line; only partition names like
            // disk2s1 are kept, minus those already in the mount output.
            string id = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            if (System.Text.RegularExpressions.Regex.IsMatch(id, @"^disk\d+s\d+$") && !mounted.Contains("/dev/" + id + " ", StringComparison.Ordinal))
                found.Add(id);
        }
        return found;
    }

    public static bool TryMountMacDisk(string disk, out string error) => Run("diskutil", new[] { "mount", disk }, out error);

    public static string GetMacManualMountInstructions() =>
        "1. Plug in the USB drive.\n" +
        "2. Open Disk Utility, select the drive and press Mount.\n" +
        "3. Open this dialog again.";

    private static IEnumerable<string> SubFolders(string path) =>
        Directory.Exists(path) ? Directory.GetDirectories(path) : Enumerable.Empty<string>();

    private static long FreeSpaceMB(string root)
    {
        try { return new DriveInfo(root).AvailableFreeSpace / (1024 * 1024); }
        catch { return 0; }
    }

    private static bool IsWritable(string root)
    {
        try
        {
            // The random name keeps the probe apart from existing files; writing and deleting it
            // is the test itself.
            string probe = Path.Combine(root, $".mellevo-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Runs a program and waits; <paramref name="output"/> is its output, or the error on failure.</summary>
    private static bool Run(string program, string[] args, out string output)
    {
        try
        {
            var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args) info.ArgumentList.Add(arg);
            using var process = Process.Start(info)!;
            // Standard output is read before standard error; on a non-zero exit, output is
            // replaced by the error text.
            output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode == 0) return true;
            output = error;
            return false;
        }
        catch (Exception ex)
        {
            output = ex.Message;
            return false;
        }
    }
}
