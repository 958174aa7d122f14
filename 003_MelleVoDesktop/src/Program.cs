using System;
using System.IO;
using MelleVo.UI;
using MelleVo.Core.Services;
using MelleVo.Desktop.Services;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Fonts.Inter;
using MelleVo.Core.Security;
using MelleVo.UI.Services;
using Avalonia.X11;

namespace MelleVo.Desktop
{
    /// <summary>
    /// Guarantees only ONE IxlaZa wallet process can run at a time.
    ///
    /// A second launch would open a duplicate window onto the same wallet data
    /// folder. This guard detects a running instance and shows the same
    /// "already opened" message the wallet itself uses, without touching the
    /// existing window.
    ///
    ///   • Windows      — named mutex plus the exclusive lock file.
    ///   • All systems  — exclusive FileShare.None lock file holding the owner's
    ///                    PID; a lock left by a process that no longer exists is
    ///                    reclaimed.
    /// </summary>
    internal static class SingleInstanceGuard
    {
        private static System.Threading.Mutex? _mutex;
        private static System.IO.FileStream?   _lockFile;
        private const string ErrorMessage =
            "Couldn't open wallet: MelleVo wallet is already opened by another program.";

        /// <summary>
        /// Attempts to acquire the single-instance lock. Returns null on success,
        /// or the user-facing error message when another wallet instance is running.
        /// </summary>
        public static string? Acquire()
        {
            // The Global\ prefix makes the mutex name visible across all sessions on the machine.
            // The mutex is requested as initially owned, so createdNew is false whenever any
            // process already holds this name.
            if (OperatingSystem.IsWindows())
            {
                bool createdNew;
                _mutex = new System.Threading.Mutex(true, @"Global\MelleVoWalletSingleInstance", out createdNew);
                if (!createdNew) return ErrorMessage;
            }

            string walletDir = CrossPlatformFileSystemService.Instance.GetWalletDataPath();
            // This must run before the lock file is created. CreateDirectory does nothing if the
            // folder already exists.
            Directory.CreateDirectory(walletDir);

            string lockPath = Path.Combine(walletDir, "ixlaza_wallet.lock");
            if (!TryAcquireLockFile(lockPath))
                return ErrorMessage;

            // Verify each existing wallet file isn't already held by another process.
            foreach (var fname in WalletDatFiles)
            {
                // Missing wallet files are skipped, so a fresh install with none of these files
                // passes.
                var fpath = Path.Combine(walletDir, fname);
                if (!File.Exists(fpath)) continue;
                try
                {
                    // With FileShare.None the open throws IOException if the file is already held
                    // in a conflicting way. The stream is disposed at the end of this scope, so
                    // the file is not kept open.
                    using var _ = new FileStream(fpath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    // Lock acquired + released immediately — file is ours
                }
                catch (IOException)
                {
                    // Both the lock file and the mutex are dropped before returning, so a refused
                    // launch leaves nothing claimed.
                    Release();
                    return $"Couldn't open wallet: \"{fname}\" is opened by another program.";
                }
            }

            // This count only feeds the log line and does not affect the result.
            int found = WalletDatFiles.Count(f => File.Exists(System.IO.Path.Combine(walletDir, f)));
            if (found > 0)
                Console.WriteLine($"[SECURITY] ✅ {found} wallet file(s) verified — no foreign locks");
            return null;
        }

        /// <summary>
        /// Releases the lock so a later intentional launch can open the wallet.
        /// Must be called in `finally` so the lock never leaks after exit.
        /// </summary>
        public static void Release()
        {
            if (_lockFile is not null)
            {
                // The name is captured first because the stream is disposed on the next line.
                var path = _lockFile.Name;
                // The stream is disposed before the delete because the file was opened without
                // delete sharing. Errors are swallowed and the fields are nulled, so Release can
                // run several times, including from finally.
                try { _lockFile.Dispose(); } catch { }
                try { File.Delete(path); } catch { }
                _lockFile = null;
            }
            if (_mutex is not null)
            {
                // ReleaseMutex throws when the calling thread does not own the mutex, for example
                // after createdNew came back false. The catch keeps Release from failing in that
                // case.
                try { _mutex.ReleaseMutex(); } catch { }
                _mutex.Dispose();
                _mutex = null;
            }
        }

        // ── Cross-platform lock helpers ────────────────────────────────────────

        /// <summary>
        /// Claims the lock with an exclusive FileStream. If a lock file already
        /// exists, reads its PID and checks whether the owner is still alive; a
        /// lock left by a dead process is reclaimed.
        /// </summary>
        private static bool TryAcquireLockFile(string lockPath)
        {
            // Check if an existing lock file owner is really alive
            if (File.Exists(lockPath))
            {
                try
                {
                    // This matches the "pid":N field written below. Text without that field yields
                    // no digits, so TryParse fails and the code goes straight to opening the file.
                    var ownerPid = System.Text.RegularExpressions.Regex
                        .Match(File.ReadAllText(lockPath), @"""pid"":(\d+)")
                        .Groups[1].Value;
                    if (int.TryParse(ownerPid, out int pid))
                    {
                        // GetProcessById throws ArgumentException when no such process exists. Any
                        // live process with that id counts as the owner and refuses the launch.
                        try { Process.GetProcessById(pid); return false; }
                        catch (ArgumentException)
                        {
                            Console.WriteLine($"[SECURITY] Reclaiming stale lock (PID {pid} no longer exists)");
                            try { File.Delete(lockPath); } catch { }
                        }
                    }
                }
                catch { /* unreadable lock — treat as stale */ }
            }

            // FileShare.None keeps any other process from opening the lock file.
            try
            {
                // OpenOrCreate keeps any old contents. SetLength(0) discards them so a longer
                // previous record cannot leave trailing bytes after the new one.
                _lockFile = new FileStream(lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                // Write PID into the file so crashed instances can be detected
                _lockFile.SetLength(0);
                // The payload has the form {"pid":4321,"ts":"..."}. The "pid": key must match the
                // regex above.
                var json = System.Text.Encoding.UTF8.GetBytes(
                    $"{{\"pid\":{Environment.ProcessId},\"ts\":\"{DateTime.UtcNow:O}\"}}");
                _lockFile.Write(json);
                // The flush makes the PID readable by a second launch while this stream stays open
                // for the process lifetime.
                _lockFile.Flush();
                Console.WriteLine("[SECURITY] 🔒 Wallet lock acquired");
                return true;
            }
            catch (IOException) { return false; } // another instance holds the lock
        }

        /// <summary>
        /// Acquire checks exactly these names, relative to the wallet data folder.
        /// </summary>
        static readonly string[] WalletDatFiles = {
            "QuantumArk.dat", "Eclipse.dat", "Entanglement.dat",
            "celestial.dat", "silence.dat"
        };

        /// <summary>Surfaces the message as a native dialog so it's visible when launched from a menu.</summary>
        public static void ShowError(string message)
        {
            // This line always runs, even when none of the dialog tools below is available. In
            // Main, standard error is already the null writer.
            Console.Error.WriteLine(message);
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // Escape single quotes for the PowerShell string literal
                    var escaped = message.Replace("'", "''");
                    var psi = new ProcessStartInfo
                    {
                        FileName = "powershell",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    // -NoProfile skips user profile scripts, and -WindowStyle Hidden hides the
                    // console. ArgumentList passes each item as a separate argument, so no
                    // command-line quoting is needed.
                    psi.ArgumentList.Add("-NoProfile");
                    psi.ArgumentList.Add("-WindowStyle");
                    psi.ArgumentList.Add("Hidden");
                    psi.ArgumentList.Add("-Command");
                    psi.ArgumentList.Add("Add-Type -AssemblyName System.Windows.Forms; "
                        + "[System.Windows.Forms.MessageBox]::Show("
                        + $"'{escaped}','IxlaZa Wallet','OK','Error')");
                    // The wait is capped at 10 s, so startup exits even if the dialog is left
                    // open. Process.Start can return null, which the ?. handles.
                    Process.Start(psi)?.WaitForExit(10_000);
                }
                else if (OperatingSystem.IsMacOS())
                {
                    // This escapes double quotes for the AppleScript string literal.
                    var escaped = message.Replace("\"", "\\\"");
                    var psi = new ProcessStartInfo("osascript") { UseShellExecute = false };
                    psi.ArgumentList.Add("-e");
                    psi.ArgumentList.Add($"display dialog \"{escaped}\" with title \"IxlaZa Wallet\" buttons {{\"OK\"}} default button \"OK\" with icon stop");
                    Process.Start(psi)?.WaitForExit(10_000);
                }
                else
                {
                    var escaped = message.Replace("\"", "\\\"");
                    // The tools are tried in order: zenity, then kdialog, then xmessage. Each one
                    // is tried only if the previous one failed or was not found.
                    if (!TryExec("zenity", $"--error --title=\"IxlaZa Wallet\" --text=\"{escaped}\" --width=400")
                        && !TryExec("kdialog", $"--error \"{escaped}\" --title \"IxlaZa Wallet\""))
                        TryExec("xmessage", $"-center \"{escaped}\"");
                }
            }
            catch { /* no GUI toolkit — console error above is the fallback */ }
        }

        private static bool TryExec(string cmd, string arguments)
        {
            try
            {
                var p = Process.Start(new ProcessStartInfo(cmd, arguments) { UseShellExecute = false, RedirectStandardError = true });
                p?.WaitForExit(10_000);
                // If the process is still running after 10 s, ExitCode throws and the catch
                // returns false. A null process also yields false.
                return p?.ExitCode == 0;
            }
            catch { return false; }
        }
    }

    class Program
    {
        // A GUI app must not write to the terminal it was launched from, so all
        // Console output is redirected to TextWriter.Null before anything else runs.
        [STAThread]
        public static void Main(string[] args)
        {
            // MUST be the first statement
            Console.SetOut(System.IO.TextWriter.Null);
            // Exit codes: 1 means another instance is running, 2 means the integrity check failed,
            // 3 means no display.
            Console.SetError(System.IO.TextWriter.Null);

            // ── Only one wallet instance at a time ───────────────────────────
            // Duplicate launches would otherwise open two windows onto the same
            // wallet data.
            var instanceError = SingleInstanceGuard.Acquire();
            if (instanceError is not null)
            {
                SingleInstanceGuard.ShowError(instanceError);
                Environment.Exit(1);
                return;
            }

            // ── Assembly integrity check ─────────────────────────────────────
            // Catches DLL modification before anything else runs.
            if (!AssemblyProtection.VerifyIntegrity())
            {
                SingleInstanceGuard.ShowError(
                    "MelleVo could not verify its own integrity. " +
                    "This build has been modified — reinstall from the official source.");
                // The lock is released explicitly because Environment.Exit does not run the
                // finally below.
                SingleInstanceGuard.Release();
                Environment.Exit(2);
                return;
            }

            // Global crash safety net — turns silent deaths into a readable log.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                    LogService.Instance.LogCrash("UnhandledException", ex);
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                LogService.Instance.LogCrash("UnobservedTaskException", e.Exception);
                // SetObserved marks the exception as handled, so the runtime takes no further
                // action on it.
                e.SetObserved();
            };

            try
            {
                Console.WriteLine("[STARTUP] Starting MelleVo Desktop...");
                LogService.Instance.LogInfo("APP", "MelleVo starting up");

                // Initialize transaction sound service early
                var _ = TransactionSoundService.Instance;
                Console.WriteLine("[STARTUP] Transaction sound service initialized");

                // Fail fast with a readable message when there is no reachable
                // display.
                var displayError = DisplayPreflight.Check();
                // Up to 20 s is spent waiting for the display. If it never appears, auto-recovery
                // is tried. A null recovery result ends with exit code 3; any other result goes on
                // to try opening the window.
                if (displayError is not null)
                {
                    // The display may become reachable shortly after login: wait
                    // for it, then try automatic recovery before giving up.
                    if (DisplayPreflight.WaitForDisplay(TimeSpan.FromSeconds(20)))
                    {
                        displayError = null;
                    }
                    else if (DisplayPreflight.TryAutoRecover() is null)
                    {
                        SingleInstanceGuard.ShowError(displayError);
                        // Release comes first because Environment.Exit called inside try skips the
                        // finally block.
                        SingleInstanceGuard.Release();
                        Environment.Exit(3);
                        return;
                    }
                }

                // This call blocks until the application shuts down. Its exit code is not used.
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
                return; // clean exit — the finally below releases the instance lock
            }
            catch (Exception ex) when (IsDisplayFailure(ex))
            {
                // The when filter sends only display-connection failures here; every other
                // exception goes to the general catch below.
                LogService.Instance.LogCrash("Main", ex);
                // Show a standalone dialog naming the cause explicitly.
                SingleInstanceGuard.ShowError(
                    DisplayPreflight.Check()
                    ?? "IxlaZa Wallet could not open a window: the graphical display refused the connection.\n\n" +
                       "Your wallet and funds are not affected. Log out and back in to restart the graphical " +
                       "session, then try again.");
            }
            catch (Exception ex)
            {
                LogService.Instance.LogCrash("Main", ex);
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                Console.WriteLine("A fatal error occurred. Check logs for details.");
                Console.WriteLine("\nPress Enter to exit...");
                Console.ReadLine();
            }
            finally
            {
                SingleInstanceGuard.Release();
            }
        }

        /// <summary>True when the failure is the graphical display connection being refused.</summary>
        private static bool IsDisplayFailure(Exception ex)
        {
            // The whole InnerException chain is searched, so a display error wrapped by another
            // exception still matches.
            for (Exception? e = ex; e is not null; e = e.InnerException)
            {
                var msg = e.Message ?? "";
                if (msg.Contains("XOpenDisplay", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("Cannot open display", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("XCB", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Avalonia configuration.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp()
        {
            // Emoji/symbol font fallback for every text surface in the app.
            var fontOptions = GlyphFallbackService.BuildOptions();

            var builder = AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .With(fontOptions)
                .LogToTrace();

            // The X11 options, including the window class, are applied only on Linux.
            if (OperatingSystem.IsLinux())
            {
                var xOptions = new X11PlatformOptions
                {
                    WmClass = "mellevo-wallet"
                };
                // Keep rendering in software on Wayland sessions unless the
                // user opts in via MELLEVO_FORCE_GPU=1.
                var xdg = (Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") ?? "").Trim().ToLowerInvariant();
                var wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") ?? "";
                // Either signal counts as a Wayland session: XDG_SESSION_TYPE equal to wayland, or
                // a non-empty WAYLAND_DISPLAY.
                bool isWayland = xdg == "wayland" || !string.IsNullOrEmpty(wayland);
                var force = (Environment.GetEnvironmentVariable("MELLEVO_FORCE_GPU") ?? "").Trim().ToLowerInvariant();
                // The opt-in value is trimmed and compared case-insensitively. Only 1, true and
                // yes enable the GPU.
                bool gpuOptIn = force == "1" || force == "true" || force == "yes";
                if (isWayland && !gpuOptIn)
                {
                    xOptions.RenderingMode = [ X11RenderingMode.Software ];
                }
                builder = builder.With(xOptions);
            }
            
            return builder;
        }
    }
}
