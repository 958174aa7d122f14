/*
 * Raises a ToastRequested event carrying the message, a toast type and a display time. Whatever
 * subscribes is responsible for drawing the toast; when there is no subscriber, each call does
 * nothing.
 */
using System;

namespace MelleVo.UI.Services
{
    public class ToastService : IToastService
    {
        public event EventHandler<ToastEventArgs>? ToastRequested;
        
        /// <summary>
        /// Default display time is 3000 ms, the same as for info toasts.
        /// </summary>
        public void ShowSuccess(string message, int durationMs = 3000)
        {
            ToastRequested?.Invoke(this, new ToastEventArgs(message, ToastType.Success, durationMs));
        }
        
        /// <summary>
        /// Errors stay longest by default, at 5000 ms.
        /// </summary>
        public void ShowError(string message, int durationMs = 5000)
        {
            ToastRequested?.Invoke(this, new ToastEventArgs(message, ToastType.Error, durationMs));
        }
        
        /// <summary>
        /// Warnings default to 4000 ms, between the error and success times.
        /// </summary>
        public void ShowWarning(string message, int durationMs = 4000)
        {
            ToastRequested?.Invoke(this, new ToastEventArgs(message, ToastType.Warning, durationMs));
        }
        
        public void ShowInfo(string message, int durationMs = 3000)
        {
            ToastRequested?.Invoke(this, new ToastEventArgs(message, ToastType.Info, durationMs));
        }
    }
}
