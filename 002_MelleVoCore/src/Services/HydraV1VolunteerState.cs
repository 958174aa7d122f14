/*
 * Seven volunteer states, with implicit values 0 to 6.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelleVo.Core.Interfaces;

namespace MelleVo.Core.Services;

public enum HydraV1VolunteerState
{
    /// <summary>
    /// Value zero, so an unassigned state reads as Disabled.
    /// </summary>
    Disabled,
    Stopped,
    Starting,
    Healthy,
    Stopping,
    Faulted,
    Unsupported
}
