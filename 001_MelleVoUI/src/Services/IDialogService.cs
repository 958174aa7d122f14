/*
 * Asynchronous dialog contract: confirmations yield a bool, password prompts a nullable string,
 * and messages and errors yield nothing.
 */
using System.Threading.Tasks;
using MelleVo.UI.Views.Dialogs;

namespace MelleVo.UI.Services
{
    public interface IDialogService
    {
        Task<bool> ShowConfirmationAsync(string title, string message);
        /// <summary>
        /// The nullable result allows the prompt to return no string at all.
        /// </summary>
        Task<string?> ShowPasswordAsync(string title, string subtitle);

        Task ShowMessageAsync(string title, string message);
        Task ShowErrorAsync(string title, string message);
    }
}
