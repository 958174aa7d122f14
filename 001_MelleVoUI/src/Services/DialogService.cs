using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace MelleVo.UI.Services
{
    public class DialogService : IDialogService
    {
        public Task<bool> ShowConfirmationAsync(string title, string message)
        {
            var tcs = new TaskCompletionSource<bool>();
            
            return tcs.Task;
        }
        
        public Task<string?> ShowPasswordAsync(string title, string subtitle)
        {
            var tcs = new TaskCompletionSource<string?>();
            
            return tcs.Task;
        }
        
        public Task ShowMessageAsync(string title, string message)
        {
            return Task.CompletedTask;
        }
        
        public Task ShowErrorAsync(string title, string message)
        {
            return Task.CompletedTask;
        }
    }
}
