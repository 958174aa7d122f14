namespace MelleVo.Core.Services;

/// <summary>Text the speech recogniser heard.</summary>
public class TranscriptionResult
{
    public string Text { get; set; } = "";

    /// <summary>0 to 1.</summary>
    public double Confidence { get; set; }

    /// <summary>Words in Text; 0 when the recogniser did not count them.</summary>
    public int WordCount { get; set; }
}
