/*
 * Four-value enumeration classing toasts as success, error, warning or information.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace MelleVo.UI.Services
{
    public enum ToastType { Success, Error, Warning, Info }
}
