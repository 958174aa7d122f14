using System.Threading.Tasks;

namespace MelleVo.Core.Interfaces;

/// <summary>
/// Cross-platform clipboard service interface
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// Set text to clipboard
    /// </summary>
    Task SetTextAsync(string text);
    
    /// <summary>
    /// Get text from clipboard
    /// </summary>
    Task<string?> GetTextAsync();
    
    /// <summary>
    /// Check if clipboard contains text
    /// </summary>
    Task<bool> ContainsTextAsync();
    
    /// <summary>
    /// Set image data to clipboard
    /// </summary>
    Task SetImageAsync(byte[] imageData);
    
    /// <summary>
    /// Clear clipboard
    /// </summary>
    Task ClearAsync();
}
