using System;
using System.Threading.Tasks;

namespace MelleVo.Core.Interfaces;

/// <summary>
/// Cross-platform audio service interface for playing sounds
/// </summary>
public interface IAudioService : IDisposable
{
    /// <summary>
    /// Initialize the audio service
    /// </summary>
    Task InitializeAsync();
    
    /// <summary>
    /// Play a sound file
    /// </summary>
    Task PlaySoundAsync(string filePath, float volume = 1.0f);
    
    /// <summary>
    /// Play a sound from embedded resources
    /// </summary>
    Task PlayEmbeddedSoundAsync(string resourceName, float volume = 1.0f);
    
    /// <summary>
    /// Stop all audio playback
    /// </summary>
    void StopAll();
    
    /// <summary>
    /// Gets or sets the master volume
    /// </summary>
    float MasterVolume { get; set; }
    
    /// <summary>
    /// Gets or sets whether sound is enabled
    /// </summary>
    bool IsSoundEnabled { get; set; }
    
    /// <summary>
    /// Play notification sound
    /// </summary>
    Task PlayNotificationAsync();
    
    /// <summary>
    /// Play send sound
    /// </summary>
    Task PlaySendSoundAsync();
    
    /// <summary>
    /// Play receive sound
    /// </summary>
    Task PlayReceiveSoundAsync();
    
    /// <summary>
    /// Play error sound
    /// </summary>
    Task PlayErrorSoundAsync();
    
    /// <summary>
    /// Play click sound
    /// </summary>
    Task PlayClickSoundAsync();
}
