using System;
using MelleVo.Core.ViewModels;

namespace MelleVo.UI.ViewModels
{
    /// <summary>
    /// The main window's commands: Core's <see cref="RelayCommand{T}"/> under the name
    /// MainWindowViewModel builds them with; always executable.
    /// </summary>
    public class SimpleRelayCommand<T> : RelayCommand<T>
    {
        public SimpleRelayCommand(Action<T> execute) : base(execute)
        {
        }
    }
}
