namespace MelleVo.Core.Helpers;

/// <summary>
/// Abstraction camera capture integration pre QR scan.
/// Platformovy host priradi CapturePhotoAsync.
/// </summary>
public static class QrCameraBridge
{
    /// <summary>
    /// Launches platform camera and returns the capture result as a string.
    /// Null = bridge not wired.
    /// </summary>
    public static Func<Task<string>> CapturePhotoAsync { get; set; }

    /// <summary>
    /// This only checks that a delegate is assigned; it says nothing about camera hardware or
    /// permission, and a wired delegate may still return null.
    /// </summary>
    public static bool IsAvailable => CapturePhotoAsync != null;
}
