using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using MelleVo.Core.Services;
using MelleVo.UI.Security;

namespace MelleVo.UI.Controls
{
    /// <summary>
    /// The press-and-hold menu of a QR image (touch, or a long mouse press) and its "copy" action.
    /// </summary>
    public static class QrTouchBehavior
    {
        /// <summary>Runs <paramref name="onLongPress"/> each time the user holds the control.</summary>
        public static void Attach(Control target, Action onLongPress)
        {
            target.SetValue(Gestures.IsHoldWithMouseEnabledProperty, true);
            target.AddHandler(InputElement.HoldingEvent, (_, e) =>
            {
                if (e.HoldingState == HoldingState.Started)
                    onLongPress();
            });
        }

        /// <summary>
        /// Puts the PNG on the clipboard where the platform takes images, otherwise the text
        /// (cleared again after a while, as every copied address is). Returns what was copied, for
        /// the user.
        /// </summary>
        public static async Task<string> CopyImageOrTextAsync(TopLevel? top, byte[]? pngBytes, string fallbackText)
        {
            var lang = LanguageService.Instance;
            var clipboard = top?.Clipboard;
            if (clipboard == null) return "";

            if (pngBytes is { Length: > 0 })
            {
                try
                {
                    using var stream = new MemoryStream(pngBytes);
                    await clipboard.SetBitmapAsync(new Bitmap(stream));
                    return lang.Get("qr_image_copied");
                }
                catch (Exception ex)
                {
                    LogService.Instance.LogWarning("QR", $"Image copy not supported here, copying the text ({ex.Message})");
                }
            }

            await ClipboardGuard.SetAndGuardAsync(clipboard, fallbackText);
            return lang.Get("qr_text_copied");
        }
    }
}
