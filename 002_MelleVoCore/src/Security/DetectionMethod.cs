/*
 * Seven kinds of detection, with implicit values 0 to 6.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace MelleVo.Core.Security;

public enum DetectionMethod { Debugger, RemoteDebugger, Timing, Process, MemoryScanner, Environment, Sniffer }
