/*
 * Builds a menu flyout of QR actions and opens it at the owner control: copy the image, save it as
 * a PNG, and copy the text. Each action goes through Item, so an exception from any of them is
 * logged instead of escaping the click handler. Image copy is handed to
 * QrTouchBehavior.CopyImageOrTextAsync, saving goes through the storage provider's save picker,
 * and text copy goes through ClipboardGuard. The top level is looked up once and captured by every
 * action.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using MelleVo.Core.Services;
using MelleVo.UI.Security;

namespace MelleVo.UI.Controls
{
    /// <summary>
    /// The options of a held QR code (the recovery QR of the wallet setup): copy the image, save it
    /// as a PNG, or copy the text it holds. A menu that opens on the QR.
    /// </summary>
    public static class QrOptionsSheet
    {
        public static void Show(Control owner, string title, byte[]? pngBytes, string prefilledSeed, string fileName, string copySeedLabel)
        {
            var lang = LanguageService.Instance;
            // This is null when the owner is not in a visual tree; each action either checks it or
            // passes it on.
            var top = TopLevel.GetTopLevel(owner);
            var menu = new MenuFlyout();
            menu.Items.Add(Item(lang.Get("qr_copy_image"), async () =>
                NotificationService.Instance.Success(title, await QrTouchBehavior.CopyImageOrTextAsync(top, pngBytes, prefilledSeed))));
            // The save row appears only when PNG bytes exist, so null or empty bytes leave a
            // two-row menu.
            if (pngBytes is { Length: > 0 })
                menu.Items.Add(Item(lang.Get("qr_save_image"), () => SaveAsync(top, title, pngBytes, fileName)));
            menu.Items.Add(Item(copySeedLabel, async () =>
            {
                if (top?.Clipboard == null) return;
                await ClipboardGuard.SetAndGuardAsync(top.Clipboard, prefilledSeed);
                NotificationService.Instance.Success(title, copySeedLabel);
            }));
            menu.ShowAt(owner);
        }

        private static MenuItem Item(string header, Func<Task> action)
        {
            var item = new MenuItem { Header = header };
            // The handler is async void, so an exception not caught here would escape to the UI
            // thread's context rather than to any caller.
            item.Click += async (_, _) =>
            {
                try { await action(); }
                catch (Exception ex) { LogService.Instance.LogError("QR", $"QR option '{header}' failed", ex); }
            };
            return item;
        }

        private static async Task SaveAsync(TopLevel? top, string title, byte[] pngBytes, string fileName)
        {
            if (top == null) return;
            var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = title,
                SuggestedFileName = fileName,
                DefaultExtension = "png",
                FileTypeChoices = new[] { FilePickerFileTypes.ImagePng }
            });
            // The picker gives null when the user cancels, and then nothing is written.
            if (file == null) return;
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(pngBytes);
        }
    }
}
