using System;

namespace MelleVo.Core.Helpers
{
    /// <summary>
    /// Where the app is running, so one build can run as a coin + wallet on
    /// desktop and as a wallet-only app on mobile without the shared code
    /// branching on #if.
    /// </summary>
    public static class IxlazaPlatform
    {
        /// <summary>
        /// Detected once at startup; the setter lets a host override it for the whole process.
        /// </summary>
        private static bool _isMobile =
            OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

        /// <summary>True on Android/iOS: no in-process blockchain, no mining.</summary>
        public static bool IsMobile { get => _isMobile; set => _isMobile = value; }

        /// <summary>True wherever the node can run (desktop/console).</summary>
        public static bool CanMine => !IsMobile;
    }
}
