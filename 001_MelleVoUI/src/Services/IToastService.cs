using System;

namespace MelleVo.UI.Services
{
    /// <summary>
    /// Raises toast requests; a toast host (ToastNotification) shows them.
    /// </summary>
    public interface IToastService
    {
        event EventHandler<ToastEventArgs>? ToastRequested;

        void ShowSuccess(string message, int durationMs = 3000);
        void ShowError(string message, int durationMs = 5000);
        void ShowWarning(string message, int durationMs = 4000);
        void ShowInfo(string message, int durationMs = 3000);
    }

    /// <summary>
    /// One toast: its text, its severity and how long it stays, in milliseconds.
    /// </summary>
    public class ToastEventArgs : EventArgs
    {
        public ToastEventArgs(string message, ToastType type, int durationMs)
        {
            Message = message;
            Type = type;
            DurationMs = durationMs;
        }

        public string Message { get; }
        public ToastType Type { get; }
        public int DurationMs { get; }
    }
}
