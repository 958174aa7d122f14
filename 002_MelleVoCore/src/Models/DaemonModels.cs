namespace MelleVo.Core.Models;

/// <summary>One seat of the daemon's flame ranking (most IXLAZA burned first).</summary>
public class FlameEntry
{
    public string Address { get; set; } = "";
    /// <summary>1 for the most burned.</summary>
    public int Rank { get; set; }
    /// <summary>IXLAZA burned, each coin or part of one counting one.</summary>
    public ulong FlameScore { get; set; }
}

/// <summary>One Roundtable whisper as the daemon lists it.</summary>
public class WhisperMessage
{
    public string MsgId { get; set; } = "";
    public string SenderAddress { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>Unix seconds.</summary>
    public ulong Timestamp { get; set; }
    /// <summary>The sender's flame rank when it was sent; 0 for none.</summary>
    public int SeatRank { get; set; }
}
