using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace MelleVo.Desktop;

/// <summary>
/// Stops the wallet from dying with Avalonia's bare "No skia font manager was
/// found" exception when the desktop hands it a dead X display.
///
/// THE SYMPTOM IT FIXES
/// -------------------
/// On a Wayland desktop, X11 apps run through Xwayland. If Xwayland restarts
/// while the session stays up, the display the session handed to its apps
/// can go stale: the socket for the display number may still exist, but the
/// X server on the other end is gone. Anything launched inside that login
/// keeps that dead DISPLAY, and X11 clients in it fail:
///
///     Avalonia.Controls.ApplicationLifetimes.DesktopStyleApplicationLifetime`1.Start
///     → Avalonia.X11.X11Platform.Initialize
///     → Avalonia.Skia.SkiaApplicationPlatform.DoInitialize
///         throws "No skia font manager was found."
///
/// WHY PREFLIGHT RUNS BEFORE AVALONIA INITIALISES
/// ----------------------------------------------
/// This check touches only files (the socket under /tmp/.X11-unix) and
/// sockets, never Xlib, Xft or fontconfig. `UnixDomainSocketEndPoint` is
/// .NET's managed AF_UNIX support.
///
/// One genuine limitation remains: DISPLAY is fixed at process start. So when
/// the display really is dead, the only complete fix is a new graphical login.
/// The value of this class is that it turns a raw .NET exception into an
/// instruction a non-technical user can act on — before the main window is
/// ever allocated.
/// </summary>
internal static class DisplayPreflight
{
    /// <summary>
    /// Returns null when the display is usable, otherwise a user-facing
    /// explanation. On non-Linux platforms there is no such failure mode.
    /// </summary>
    public static string? Check()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return null;
        }

        var display = Environment.GetEnvironmentVariable("DISPLAY");
        // WAYLAND_DISPLAY / XDG_SESSION_TYPE are only here to shape the advice.
        var onWayland = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") ?? "")
                        || (Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") ?? "")
                            .Trim().Equals("wayland", StringComparison.OrdinalIgnoreCase);

        // An unset or blank DISPLAY is reported before parsing, so the parser never sees an empty
        // string.
        if (string.IsNullOrWhiteSpace(display))
        {
            return Compose("No graphical display was found (the DISPLAY variable is not set).",
                onWayland, HasXwayland(), staleSocket: false);
        }

        // X11 connectivity for a local display ":N" is just the Unix socket
        // /tmp/.X11-unix/XN. Checking that catches both failure modes:
        //   1. the socket file does not exist at all — nothing will ever
        //      answer on this display;
        //   2. the file is there but dead — a leftover socket whose server
        //      exited. This is the Xwayland-restart case.
        if (!TryParseDisplayNumber(display, out var screen))
        {
            // Something exotic (xpra, Xvfb on another host, TCP). Not ours to
            // guess about — connect attempts belong to the X server.
            return null;
        }

        var socket = $"/tmp/.X11-unix/X{screen}";
        if (!File.Exists(socket))
        {
            return Compose($"Display {display} is not available (no X server socket at {socket}).",
                onWayland, HasXwayland(), staleSocket: false);
        }

        // The existence test above is repeated inside CanConnect's failure path, so this branch
        // covers only a file that is present but dead.
        if (!CanConnect(socket))
        {
            return Compose(
                $"Display {display} has a leftover socket but no X server is listening on it. " +
                "This normally means the desktop session restarted and Xwayland did not come back.",
                onWayland, HasXwayland(), staleSocket: true);
        }

        return null;
    }

    /// <summary>
    /// Waits, with a bounded timeout, for a usable display to appear.
    ///
    /// This covers the *transient* case: a restarting Xwayland can come back
    /// on its own shortly after the session restarts. Waiting before Avalonia
    /// initialises lets the app simply appear once the server is back,
    /// instead of failing and demanding a relaunch.
    ///
    /// It can NOT fix the *permanent* case (server gone without restarting);
    /// a false result means the display did not become usable in time.
    /// </summary>
    public static bool WaitForDisplay(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Printed only on the first failed probe, so a long wait produces one console line rather
        // than one every half second.
        var announced = false;

        while (DateTime.UtcNow < deadline)
        {
            // Check does a full probe on each pass, and each connect attempt is bounded at 600 ms,
            // so a pass can take longer than the 500 ms sleep.
            if (Check() == null)
            {
                return true;
            }

            if (!announced)
            {
                Console.WriteLine($"[DISPLAY] No usable X display yet — waiting up to {timeout.TotalSeconds:F0}s for the session to bring one up…");
                announced = true;
            }
            Thread.Sleep(500);
        }

        // One last probe after the deadline passes, so a server that came up during the final
        // sleep still counts as success.
        return Check() == null;
    }

    /// <summary>
    /// Last-resort recovery: when the session's X server is unreachable, start
    /// a PRIVATE rootless Xwayland against the session's Wayland socket and
    /// point DISPLAY at it.
    ///
    /// This only runs when Xwayland is installed, a Wayland socket is known
    /// and the user has opted in through MELLEVO_AUTO_XWAYLAND ("1" or
    /// "true"). It must be called before Avalonia initialises — once Avalonia
    /// has opened its connection, DISPLAY in the environment is irrelevant.
    /// Returns the new display, or null when no recovery happened.
    /// </summary>
    public static string? TryAutoRecover()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || !HasXwayland())
        {
            return null;
        }

        var optedIn = (Environment.GetEnvironmentVariable("MELLEVO_AUTO_XWAYLAND") ?? "").Trim();
        if (!optedIn.Equals("1", StringComparison.Ordinal)
            && !optedIn.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var waylandDisplay = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") ?? "";
        if (string.IsNullOrEmpty(waylandDisplay))
        {
            return null;
        }

        // Chosen before the launch; if another server claims the same number first, Xwayland exits
        // and the HasExited check below returns null.
        var screen = FirstFreeDisplay();
        var display = $":{screen}";
        var socket = $"/tmp/.X11-unix/X{screen}";

        try
        {
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "Xwayland",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { display, "-rootless" },
                // Always the channel the desktop gave us — never our own.
                Environment = { ["WAYLAND_DISPLAY"] = waylandDisplay },
            });
            if (process is null)
            {
                return null;
            }

            // Drain both pipes or Xwayland blocks on a full pipe buffer.
            process.OutputDataReceived += static (_, _) => { };
            // The empty handlers exist only so the async readers have somewhere to send lines. The
            // output itself is discarded.
            process.ErrorDataReceived += static (_, _) => { };
            try
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch
            {
                // The async readers only keep the pipes from back-pressuring
                // Xwayland; losing them must not defeat an otherwise valid
                // recovery.
            }

            // 40 attempts with a 250 ms sleep gives about 10 s. The time spent in the connect
            // probe is added on top of that.
            for (var attempt = 0; attempt < 40; attempt++) // up to ~10 s
            {
                // An early exit, such as a busy display number or a refused Wayland connection,
                // ends recovery at once instead of waiting out the loop.
                if (process.HasExited)
                {
                    return null;
                }
                // Existence alone is not enough, because a leftover socket from an earlier server
                // would pass. Only an accepted connection proves the new Xwayland is listening.
                if (File.Exists(socket) && CanConnect(socket))
                {
                    // Update both the runtime's environment table and the
                    // native process environment that X11 code reads.
                    Environment.SetEnvironmentVariable("DISPLAY", display);
                    try
                    {
                        // The managed setter alone leaves the native environment unchanged, and
                        // that is where X11 code reads DISPLAY, so both must hold the new value.
                        setenv("DISPLAY", display, 1);
                    }
                    catch (Exception nativeEx)
                    {
                        Console.WriteLine("[DISPLAY] native setenv unavailable (" + nativeEx.GetType().Name
                                          + ") — X11 may still use the old DISPLAY");
                    }
                    Console.WriteLine("[DISPLAY] Session X server was unreachable — started a private Xwayland on " + display + " (rootless) and recovered.");
                    // On success the Xwayland process is left running and is never waited on or
                    // killed here; the app depends on it for the rest of its life.
                    return display;
                }
                Thread.Sleep(250);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[DISPLAY] Auto-recovery failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Lowest free :N screen from 2 upward (0 is the session's, 1 is the
    /// conventional spare); falls back to 9 when all are taken.
    /// </summary>
    private static int FirstFreeDisplay()
    {
        // Only :2 through :15 are tried. Values 0 and 1 are skipped whether or not they are free.
        for (var screen = 2; screen < 16; screen++)
        {
            try
            {
                if (!File.Exists($"/tmp/.X11-unix/X{screen}"))
                {
                    return screen;
                }
            }
            catch
            {
                // An unreadable /tmp/.X11-unix is not something the caller can
                // act on; hand back the candidate and let the creation attempt
                // fail with its own diagnostics.
                return screen;
            }
        }
        // When every candidate from :2 to :15 exists, 9 is returned even though its socket is
        // taken. Starting a server there would then exit early.
        return 9;
    }

    // libc setenv: changes the native process environment, which
    // Environment.SetEnvironmentVariable alone does not update.
    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>Connect probe: true only if a server is actually accepting on the socket.</summary>
    private static bool CanConnect(string socketPath)
    {
        try
        {
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            var connect = client.BeginConnect(new UnixDomainSocketEndPoint(socketPath), null, null);
            // A dead X display must not hang the check: bound it rather than
            // trusting the kernel's timeout.
            if (!connect.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(600)))
            {
                return false;
            }
            client.EndConnect(connect);
            // The socket is disposed on return, so the probe never sends an X handshake. Being
            // accepted is the whole test.
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>"host:N.screen" → N. Returns false for anything that is not a local socket display.</summary>
    private static bool TryParseDisplayNumber(string display, out int screen)
    {
        screen = 0;
        // LastIndexOf lets an IPv6-style host with inner colons fall through to the host test and
        // be rejected, not misparsed.
        var colon = display.LastIndexOf(':');
        if (colon < 0)
        {
            return false;
        }

        var host = display[..colon];
        // An empty host (":0") and "unix:0" both mean the local socket. Any other host means TCP,
        // which this check does not probe.
        if (host.Length > 0 && !host.Equals("unix", StringComparison.Ordinal))
        {
            return false;
        }

        var number = display[(colon + 1)..];
        // The screen suffix does not affect the socket name: ":1.2" and ":1" both map to X1.
        var dot = number.IndexOf('.');
        if (dot >= 0)
        {
            number = number[..dot];
        }

        // A non-numeric value such as ":abc" fails here, and Check then returns null, letting
        // Avalonia report it.
        return int.TryParse(number, out screen);
    }

    private static bool HasXwayland()
    {
        // Only these three fixed directories are searched, not PATH. An Xwayland found elsewhere
        // counts as not installed here, yet Process.Start could still launch it.
        foreach (var dir in new[] { "/usr/bin", "/usr/local/bin", "/bin" })
        {
            try
            {
                if (File.Exists(Path.Combine(dir, "Xwayland")))
                {
                    return true;
                }
            }
            catch
            {
                // Not installed in a way we can see — treated the same as absent.
            }
        }
        return false;
    }

    private static string Compose(string cause, bool onWayland, bool xwaylandInstalled, bool staleSocket)
    {
        var message = new StringBuilder();
        message.AppendLine("IxlaZa Wallet could not open a window.");
        message.AppendLine();
        message.AppendLine(cause);
        message.AppendLine();
        message.AppendLine("Your wallet and your funds are not affected — this is a problem with the");
        message.AppendLine("graphical session, not with the wallet or your keys.");
        message.AppendLine();
        message.AppendLine("How to fix it:");

        // The order matters: the missing-Xwayland case must be tested before the general Wayland
        // case, or users would be told to restart something they do not have.
        if (onWayland && !xwaylandInstalled)
        {
            // Without Xwayland there is no X display at all — restarting anything
            // is pointless, so point at installation first.
            message.AppendLine("  1. Install Xwayland, which this wallet needs on a Wayland desktop:");
            message.AppendLine("       Debian/Ubuntu/Pop!_OS :  sudo apt install xwayland");
            message.AppendLine("       Fedora                :  sudo dnf install xorg-x11-server-Xwayland");
            message.AppendLine("       Arch                  :  sudo pacman -S xorg-xwayland");
            message.AppendLine("  2. Log out and back in, then start the wallet again.");
        }
        else if (onWayland)
        {
            message.AppendLine("  1. Log out and log back in. This is the reliable fix — your desktop");
            message.AppendLine("     restarts Xwayland when the session starts.");
            message.AppendLine();

            var runtime = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");
            // Falls back to the conventional first Wayland socket name so the copy-paste line is
            // always complete.
            var wayland = string.IsNullOrEmpty(runtime) ? "wayland-0" : runtime;
            // The same chooser as auto-recovery, so the manual instructions name the display
            // number that recovery would also pick.
            var screen = FirstFreeDisplay();

            message.AppendLine("  2. Or, without logging out, start it by hand and launch the wallet");
            message.AppendLine("     against it — copy these two lines:");
            message.AppendLine($"       WAYLAND_DISPLAY={wayland} Xwayland :{screen} &");
            message.AppendLine($"       DISPLAY=:{screen} <run the wallet again>");
        }
        else
        {
            message.AppendLine("  1. Make sure you are running the wallet from inside a desktop session,");
            message.AppendLine("     not over SSH or from a text console.");
            message.AppendLine("  2. Over SSH, enable X forwarding:  ssh -X user@host");
            message.AppendLine("  3. Otherwise log out and back in to restart the graphical session.");
        }

        message.AppendLine();
        message.AppendLine("Details for support:");
        // The environment is read again here rather than reusing Check's values, so the support
        // line shows DISPLAY exactly as it is at the moment the message is built.
        message.AppendLine($"  DISPLAY={Environment.GetEnvironmentVariable("DISPLAY") ?? "(not set)"}  " +
                           $"WAYLAND_DISPLAY={Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") ?? "(not set)"}  " +
                           $"XDG_SESSION_TYPE={Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") ?? "(not set)"}");
        message.AppendLine($"  Xwayland installed: {(xwaylandInstalled ? "yes" : "no")}");

        return message.ToString();
    }
}
