/*
 * Asynchronous contract for putting text on, and reading text from, a clipboard.
 */
using System.Threading.Tasks;

namespace MelleVo.UI.Services;

public interface IClipboardService
{
    Task SetTextAsync(string text);
    Task<string> GetTextAsync();
}
