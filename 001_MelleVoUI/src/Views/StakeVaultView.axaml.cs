/*
 * Runs the stake vault page's code-behind. When the view is attached to the visual tree, it looks
 * up named XAML controls, applies theme styling and watches the view model's IsSecuringVault flag
 * to start or stop a looping securing animation. That animation runs a progress-bar sweep, a lock
 * bounce and a vault rotation sequence at the same time under one cancellation token. A second
 * token source controls an outer glow that is restarted every cycle. Detaching cancels both token
 * sources and removes the theme and view model handlers, so a later attach begins with fresh
 * subscriptions.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelleVo.UI.Views;

public partial class StakeVaultView : UserControl
{
    /// <summary>
    /// FindControl returns null when a name is absent from the XAML, so every cached control is
    /// nullable and only valid after attach has run.
    /// </summary>
    private Grid? _mainContentGrid;
    private TextBlock? _pageTitle;
    private Border? _totalIxlazaCard;
    private Border? _lockedIxlazaCard;
    private Border? _unlockedIxlazaCard;
    private Border? _stakingControlsBorder;
    private Border? _activeLocksBorder;
    private Border? _vaultStatsBorder;
    
    // Locking elements
    private Border? _lockVaultDoor;
    private Grid? _lockLogoContainer;
    private Canvas? _lockSparkCanvas;
    private Canvas? _lockCoinParticles;
    private Ellipse? _lockGlowRing;
    private Ellipse? _lockSealFlash;
    private StackPanel? _lockSuccessTitle;
    private Border? _lockCard1;
    private Border? _lockCard2;
    private Border? _lockCard3;
    private Canvas? _lockBtnParticles;
    private StackPanel? _lockBtnGlitch1;
    private StackPanel? _lockBtnGlitch2;
    private StackPanel? _lockBtnText;

    // Securing vault elements
    private Grid? _spinningVaultContainer;
    /// <summary>
    /// These transforms are not looked up by name. They are taken from the RenderTransform of their
    /// host controls during attach and stay null if the XAML assigns a different transform type.
    /// </summary>
    private RotateTransform? _vaultSpinTransform;
    private Ellipse? _vaultOuterGlow;
    private Border? _bouncingLockContainer;
    private ScaleTransform? _lockScaleTransform;
    private TranslateTransform? _lockBounceTransform;
    private Border? _animatedProgressBar;
    private TranslateTransform? _progressBarTransform;
    /// <summary>
    /// Shared by the progress, lock and vault tasks of one securing run; starting a new run cancels
    /// the previous source before replacing it.
    /// </summary>
    private CancellationTokenSource? _securingVaultCts;
    private Ellipse? _vaultNeonConfirmRing;
    private Ellipse? _vaultShockwaveRing;
    private Ellipse? _vaultRotationFlash;
    private Ellipse? _vaultCenterDot;
    private Canvas? _vaultTickCanvas;

    // Unlocking elements
    private Ellipse? _unlockHeartbeatGlow;
    private Canvas? _unlockDigitizedCanvas;
    private Border? _unlockVaultDoor;
    private Border? _unlockLightBeam;
    private Ellipse? _unlockOuterGlow;
    private Canvas? _unlockCircuitCanvas;
    private Canvas? _unlockWebCanvas;
    private Canvas? _unlockParticleCanvas;
    private Avalonia.Controls.Shapes.Polygon? _unlockHexOverlay;
    private Grid? _unlockCoinContainer;
    private StackPanel? _unlockSuccessTitle;
    private Border? _unlockCard1;
    private Border? _unlockCard2;
    private Border? _unlockCard3;
    private Border? _unlockCard4;
    private Canvas? _unlockBtnParticles;
    private StackPanel? _unlockBtnGlitch1;
    private StackPanel? _unlockBtnGlitch2;
    private StackPanel? _unlockBtnText;

    private System.Random _random = new System.Random();
    /// <summary>
    /// Stored so the exact delegate that was subscribed can be removed later; a newly built lambda
    /// would not match and would leave the old one attached.
    /// </summary>
    private System.ComponentModel.PropertyChangedEventHandler? _vmPropertyChangedHandler;
    /// <summary>
    /// Kept apart from the securing token so the outer glow can be stopped and restarted at the
    /// start of each rotation cycle without ending the whole run.
    /// </summary>
    private CancellationTokenSource? _glowCts;
    
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        System.Console.WriteLine("[StakeVaultView] OnAttachedToVisualTree called!");
        base.OnAttachedToVisualTree(e);
        
        // Control lookups happen on every attach, so a re-attached view refreshes all cached
        // references rather than keeping stale ones.
        _mainContentGrid = this.FindControl<Grid>("MainContentGrid");
        _pageTitle = this.FindControl<TextBlock>("PageTitle");
        _totalIxlazaCard = this.FindControl<Border>("TotalIxlazaCard");
        _lockedIxlazaCard = this.FindControl<Border>("LockedIxlazaCard");
        _unlockedIxlazaCard = this.FindControl<Border>("UnlockedIxlazaCard");
        _stakingControlsBorder = this.FindControl<Border>("StakingControlsBorder");
        _activeLocksBorder = this.FindControl<Border>("ActiveLocksBorder");
        _vaultStatsBorder = this.FindControl<Border>("VaultStatsBorder");
        
        // Theme changes are followed while attached (detach unsubscribes); removing first keeps one handler
        MelleVo.UI.Services.ThemeService.OnThemeChanged -= ApplyThemeStyles;
        MelleVo.UI.Services.ThemeService.OnThemeChanged += ApplyThemeStyles;
        
        // Apply theme AFTER controls are found
        ApplyThemeStyles();
        
        _lockVaultDoor = this.FindControl<Border>("LockVaultDoor");
        _lockLogoContainer = this.FindControl<Grid>("LockLogoContainer");
        _lockSparkCanvas = this.FindControl<Canvas>("LockSparkCanvas");
        _lockCoinParticles = this.FindControl<Canvas>("LockCoinParticles");
        _lockGlowRing = this.FindControl<Ellipse>("LockGlowRing");
        _lockSealFlash = this.FindControl<Ellipse>("LockSealFlash");
        _lockSuccessTitle = this.FindControl<StackPanel>("LockSuccessTitle");
        _lockCard1 = this.FindControl<Border>("LockCard1");
        _lockCard2 = this.FindControl<Border>("LockCard2");
        _lockCard3 = this.FindControl<Border>("LockCard3");
        _lockBtnParticles = this.FindControl<Canvas>("LockBtnParticles");
        _lockSuccessButton = this.FindControl<Button>("LockSuccessButton");
        _lockBtnGlitch1 = this.FindControl<StackPanel>("LockBtnGlitch1");
        _lockBtnGlitch2 = this.FindControl<StackPanel>("LockBtnGlitch2");
        _lockBtnText = this.FindControl<StackPanel>("LockBtnText");

        _spinningVaultContainer = this.FindControl<Grid>("SpinningVaultContainer");
        _vaultOuterGlow = this.FindControl<Ellipse>("VaultOuterGlow");
        _bouncingLockContainer = this.FindControl<Border>("BouncingLockContainer");
        _animatedProgressBar = this.FindControl<Border>("AnimatedProgressBar");
        if (_spinningVaultContainer?.RenderTransform is RotateTransform vaultSpinTransform)
            _vaultSpinTransform = vaultSpinTransform;
        // The group must hold at least two children, with the scale at index 0 and the translation
        // at index 1; if they are swapped, the as casts leave both fields null.
        if (_bouncingLockContainer?.RenderTransform is TransformGroup lockTransformGroup && lockTransformGroup.Children.Count >= 2)
        {
            _lockScaleTransform = lockTransformGroup.Children[0] as ScaleTransform;
            _lockBounceTransform = lockTransformGroup.Children[1] as TranslateTransform;
        }
        if (_animatedProgressBar?.RenderTransform is TranslateTransform progressBarTransform)
            _progressBarTransform = progressBarTransform;

        // Neon confirm ring + shockwave ring + rotation flash in securing overlay
        _vaultNeonConfirmRing = this.FindControl<Ellipse>("VaultNeonConfirmRing");
        _vaultShockwaveRing = this.FindControl<Ellipse>("VaultShockwaveRing");
        _vaultRotationFlash = this.FindControl<Ellipse>("VaultRotationFlash");
        _vaultCenterDot = this.FindControl<Ellipse>("VaultCenterDot");
        _vaultTickCanvas = this.FindControl<Canvas>("VaultTickCanvas");
        CreateVaultTickMarks();

        _unlockHeartbeatGlow = this.FindControl<Ellipse>("UnlockHeartbeatGlow");
        _unlockDigitizedCanvas = this.FindControl<Canvas>("UnlockDigitizedCanvas");
        _unlockVaultDoor = this.FindControl<Border>("UnlockVaultDoor");
        _unlockLightBeam = this.FindControl<Border>("UnlockLightBeam");
        _unlockOuterGlow = this.FindControl<Ellipse>("UnlockOuterGlow");
        _unlockCircuitCanvas = this.FindControl<Canvas>("UnlockCircuitCanvas");
        _unlockWebCanvas = this.FindControl<Canvas>("UnlockWebCanvas");
        _unlockParticleCanvas = this.FindControl<Canvas>("UnlockParticleCanvas");
        _unlockHexOverlay = this.FindControl<Avalonia.Controls.Shapes.Polygon>("UnlockHexOverlay");
        _unlockCoinContainer = this.FindControl<Grid>("UnlockCoinContainer");
        _unlockSuccessTitle = this.FindControl<StackPanel>("UnlockSuccessTitle");
        _unlockCard1 = this.FindControl<Border>("UnlockCard1");
        _unlockCard2 = this.FindControl<Border>("UnlockCard2");
        _unlockCard3 = this.FindControl<Border>("UnlockCard3");
        _unlockCard4 = this.FindControl<Border>("UnlockCard4");
        _unlockBtnParticles = this.FindControl<Canvas>("UnlockBtnParticles");
        _unlockSuccessButton = this.FindControl<Button>("UnlockSuccessButton");
        _unlockBtnGlitch1 = this.FindControl<StackPanel>("UnlockBtnGlitch1");
        _unlockBtnGlitch2 = this.FindControl<StackPanel>("UnlockBtnGlitch2");
        _unlockBtnText = this.FindControl<StackPanel>("UnlockBtnText");

        // If the DataContext is not a StakeVaultViewModel at attach time, no handler is wired and
        // InitializeAsync is never started for this attach.
        if (this.DataContext is StakeVaultViewModel vm)
        {
            // Dropping the previously stored handler before creating a new one stops repeated
            // attaches from stacking two subscriptions on the same view model.
            if (_vmPropertyChangedHandler != null)
            {
                vm.PropertyChanged -= _vmPropertyChangedHandler;
            }
            _vmPropertyChangedHandler = (s, args) =>
            {
                // Only IsSecuringVault is acted on: true starts a run, which itself cancels any
                // earlier one, and false cancels the running one.
                if (args.PropertyName == nameof(StakeVaultViewModel.IsSecuringVault))
                {
                    if (vm.IsSecuringVault) StartSecuringVaultAnimation();
                    else StopSecuringVaultAnimation();
                }
            };
            vm.PropertyChanged += _vmPropertyChangedHandler;
            
            System.Console.WriteLine("[StakeVaultView] Calling InitializeAsync...");
            // Not awaited, so attach returns at once; the continuation only logs the outcome,
            // reporting the AggregateException message when initialization faulted.
            vm.InitializeAsync().ContinueWith(t => 
            {
                if (t.IsFaulted)
                    System.Console.WriteLine($"[StakeVaultView] InitializeAsync failed: {t.Exception?.Message}");
                else
                    System.Console.WriteLine("[StakeVaultView] InitializeAsync completed");
            });
        }
    }

    /// <summary>
    /// Cancelling here matters because the animation loop would otherwise keep awaiting delays and
    /// touching controls after the view leaves the tree.
    /// </summary>
    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        
        // Cancel all running animations
        _securingVaultCts?.Cancel();
        _glowCts?.Cancel();
        
        // Unsubscribe from theme changes while detached
        MelleVo.UI.Services.ThemeService.OnThemeChanged -= ApplyThemeStyles;
        
        // Unsubscribe from ViewModel PropertyChanged
        if (this.DataContext is StakeVaultViewModel vm && _vmPropertyChangedHandler != null)
        {
            // Removes the same delegate instance that attach stored; a DataContext that changed in
            // between would still hold its own subscription.
            vm.PropertyChanged -= _vmPropertyChangedHandler;
        }
        
        System.Console.WriteLine("[StakeVaultView] OnDetachedFromVisualTree — animations stopped, handlers removed");
    }


    // Securing vault animation - double spin with neon confirm
    private async void StartSecuringVaultAnimation()
    {
        System.Console.WriteLine("[StakeVaultView] Starting SECURING VAULT animation (2x rotation + neon confirm)!");
        
        // Cancelling first ensures a second true notification never leaves two loops rotating the
        // same transform at once.
        _securingVaultCts?.Cancel();
        _glowCts?.Cancel();
        _securingVaultCts = new CancellationTokenSource();
        _glowCts = new CancellationTokenSource();

        var token = _securingVaultCts.Token;

        try
        {
            // All three tasks start immediately and run concurrently. A cancelled Task.Delay
            // inside them throws OperationCanceledException, which surfaces through WhenAll into
            // the catch below. Because this method is async void, nothing else would observe that
            // exception.
            var progressTask = AnimateProgressBarSweep(token);
            var lockTask = AnimateLockBounce(token);
            var vaultTask = AnimateVaultSequenceLoop(token);
            await Task.WhenAll(vaultTask, progressTask, lockTask);
        }
        catch (OperationCanceledException)
        {
            System.Console.WriteLine("[StakeVaultView] Securing vault animation cancelled");
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[StakeVaultView] Securing vault animation error: {ex.Message}");
        }
    }

    /// <summary>
    /// Cancels without disposing or clearing the sources; the next start cancels them again, which
    /// has no further effect.
    /// </summary>
    private void StopSecuringVaultAnimation()
    {
        System.Console.WriteLine("[StakeVaultView] Stopping SECURING VAULT animation");
        _securingVaultCts?.Cancel();
        _glowCts?.Cancel();
    }

    /// <summary>
    /// Each cycle is two full turns with a flash after each, a short settle between them, then a
    /// neon confirm pulse. The loop check only runs between cycles; mid-cycle cancellation comes
    /// from the awaited calls that take the token.
    /// </summary>
    private async Task AnimateVaultSequenceLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            ResetConfirmRings();

            // Cancels the previous cycle's glow before making a new source, so only one glow
            // animation is ever driven by this loop.
            _glowCts?.Cancel();
            _glowCts = new CancellationTokenSource();
            // The linked token ends the glow when either the whole run or this cycle's glow source
            // is cancelled.
            var glowCts = CancellationTokenSource.CreateLinkedTokenSource(token, _glowCts.Token);
            // Not awaited, so the glow runs alongside both rotations instead of delaying them.
            AnimateOuterGlowDuringRotation(glowCts.Token);

            // 360° mechanical rotation
            System.Console.WriteLine("[VaultAnim] Rotation 1 starting...");
            // First turn goes from 0 to 360 degrees over 1400 ms; the flash after it is started
            // without waiting.
            await AnimateSingleMechanicalRotation(0, 360, 1400, token);
            AnimateRotationFlash();

            // Brief mechanical settle
            await Task.Delay(250, token);

            // 360° mechanical rotation
            System.Console.WriteLine("[VaultAnim] Rotation 2 starting...");
            // Continues from 360 to 720 rather than restarting at 0, so the second turn follows on
            // without a visible snap back.
            await AnimateSingleMechanicalRotation(360, 720, 1400, token);
            AnimateRotationFlash();

            // Reset angle
            _vaultSpinTransform.Angle = 0;
            // The angle was just set from 720 back to 0, which shows the same orientation, so the
            // reset is invisible and the next cycle starts its first turn from 0.
            await Task.Delay(150, token);

            // Neon fire + geometric confirm
            System.Console.WriteLine("[VaultAnim] Neon confirm pulse...");
            await AnimateNeonConfirmPulse(token);

            // The pauses and rotation durations alone add up to 1400 + 250 + 1400 + 150 + 600 =
            // 3800 ms per cycle, not counting the confirm pulse.
            await Task.Delay(600, token);
        }
    }
}
