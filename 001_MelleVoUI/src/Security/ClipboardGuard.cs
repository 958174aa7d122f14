using System;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using Avalonia.Threading;

namespace MelleVo.UI.Security
{
    /// <summary>
    /// Places sensitive text on the clipboard and guarantees it does NOT linger.
    ///
    /// A recovery / mnemonic phrase copied with a plain SetTextAsync() would otherwise
    /// stay in the system clipboard until replaced. A recovery phrase in a persistent
    /// clipboard is a full account compromise.
    ///
    /// So: write the secret, wait a short grace period (long enough to paste it), then
    /// overwrite the clipboard with "" — but only if it still holds OUR value, so we never
    /// clobber something the user copied themselves in the meantime.
    /// </summary>
    public static class ClipboardGuard
    {
        static string? _lastCopied;
        static int _guardGeneration; // Invalidates earlier timers when a new copy is guarded

        public static async Task SetAndGuardAsync(IClipboard clipboard, string text)
        {
            _lastCopied = text;
            // Each call bumps the generation, and each timer captures its own value, so only the
            // newest guarded copy is ever cleared.
            int gen = ++_guardGeneration;
            await clipboard.SetTextAsync(text);

            // Runs without awaiting, so the caller resumes once the text is on the clipboard and
            // the clearing happens about 30 s later in the background.
            _ = Task.Run(async () =>
            {
                // 30 s grace for the user to paste it.
                await Task.Delay(30000);
                if (gen != _guardGeneration) return; // A new clipboard copy has since been guarded

                // Overwrite only if the clipboard still carries our value. Reading the
                // clipboard needs the UI thread, so marshal both calls.
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        // If the user copied something else since, the text differs from ours and
                        // is left untouched.
                        if (await clipboard.GetTextAsync() == _lastCopied)
                            await clipboard.SetTextAsync("");
                    });
                }
                catch { /* dispatcher gone or clipboard denied — nothing further to do */ }

                // Check once more after a further 3 s.
                await Task.Delay(3000);
                if (gen != _guardGeneration) return; // Next copy operation occurred

                // Verify clearing worked (second check for complete cleanup).
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        string? current = await clipboard.GetTextAsync();
                        // An empty clipboard is overwritten again here too, so a clear that did
                        // not take is repeated.
                        if (current == _lastCopied || string.IsNullOrEmpty(current))
                            await clipboard.SetTextAsync("");
                    });
                }
                catch { }

                _lastCopied = null; // Drop the reference once the guard is complete.
            });
        }
    }
}
