using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using MelleVo.Core.ViewModels;

namespace MelleVo.UI.Views
{
    /// <summary>
    /// The part of StakeVaultView the other pieces use but none declares: its view model, the
    /// controls the lock buttons and layouts add, the stake card template, and the layout switches.
    /// </summary>
    public partial class StakeVaultView : UserControl
    {
        private StakeVaultViewModel _viewModel;
        private Button? _lockSuccessButton;
        private Button? _unlockSuccessButton;
        private Border? _lockBtnBorder;
        private Border? _lockBtnGlow;
        private Border? _unlockBtnBorder;
        /// <summary>No such controls in this layout; the lock button's last stage skips them.</summary>
        private Control? _manualTimerControls;
        private Grid? _mainDashboardGrid;
        private Grid? _lockedLayoutGrid;

        /// <summary>
        /// Fills what the layout leaves to code: the success buttons' labels from the lock button
        /// builders, and the active locks' template, a stake card with its unlock button.
        /// </summary>
        private void BuildVaultContent()
        {
            _lockBtnBorder = (Border)XamlClosure.BuildLargeLockButton(null!);
            this.FindControl<StackPanel>("LockBtnText")?.Children.Add(_lockBtnBorder);
            _unlockBtnBorder = (Border)XamlClosure.BuildSmallLockButton(null!);
            this.FindControl<StackPanel>("UnlockBtnText")?.Children.Add(_unlockBtnBorder);
            _lockBtnGlow = this.FindControl<Border>("LockBtnGlow");
            _manualTimerControls = this.FindControl<Control>("ManualTimerControls");

            var locks = this.FindControl<ItemsControl>("ActiveLocksList");
            if (locks != null)
                locks.ItemTemplate = new FuncDataTemplate<StakeCardItem>((_, _) =>
                {
                    var unlock = new Button { Content = "Unlock", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 0, 0, 8) };
                    unlock.Bind(Button.CommandProperty, new Binding(nameof(StakeCardItem.UnlockCommand)));
                    unlock.Bind(Button.CommandParameterProperty, new Binding());
                    return new StackPanel { Children = { (Control)XamlClosure.BuildContent(null!), unlock } };
                });
        }

        /// <summary>Shows the dashboard, or the note that no wallet is open.</summary>
        private void UpdateLockedLayout()
        {
            if (_mainDashboardGrid != null) _mainDashboardGrid.IsVisible = !_viewModel.IsVaultLocked;
            if (_lockedLayoutGrid != null) _lockedLayoutGrid.IsVisible = _viewModel.IsVaultLocked;
        }

        /// <summary>Fades the page in each time it is shown.</summary>
        private async Task AnimateLockScreenIn()
        {
            if (_mainContentGrid == null) return;
            for (int i = 0; i <= 10; i++)
            {
                _mainContentGrid.Opacity = i / 10.0;
                await Task.Delay(20);
            }
        }

        private Task RefreshVaultStatsAsync() => _viewModel.RefreshAsync();

        /// <summary>Reloads the vault on the UI thread, whichever thread asks.</summary>
        private Task LoadVaultStateAsync() => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(_viewModel.InitializeAsync);
    }
}
