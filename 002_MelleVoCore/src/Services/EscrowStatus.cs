/*
 * Six escrow trade states, with implicit values 0 to 5.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Konscious.Security.Cryptography;
using MelleVo.Core.Models;

namespace MelleVo.Core.Services;

/// <summary>Status of an escrow trade.</summary>
public enum EscrowStatus
{
    /// <summary>
    /// Value zero, so an unassigned EscrowStatus reads as AwaitingDeposit.
    /// </summary>
    AwaitingDeposit,
    DepositConfirmed,
    Completed,
    Expired,
    Failed,
    Cancelled,
}
