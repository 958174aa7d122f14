/*
 * Holds the state for a partial Avalonia UserControl: nullable references to a view model, timers,
 * mnemonic text, QR bytes and a handler, plus numeric counters and flags with their starting
 * values.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using MelleVo.Core.ViewModels;

namespace MelleVo.UI.Views;

public partial class WalletSetupView : UserControl
{
    private WalletSetupViewModel? _viewModel;
    /// <summary>
    /// Each timer field stays null until assigned; Avalonia's DispatcherTimer raises Tick on the UI
    /// thread.
    /// </summary>
    private DispatcherTimer? _cosmicTextTimer;
    private DispatcherTimer? _divineTigerTimer;
    private double _cosmicTextPosition = 0;
    private int _tigerFrame = 0;
    private double _burstOpacity = 0.8;
    private double _glowPhase = 0;
    /* ==================== 龙吟虎啸系统 — 动态雷鸣光效 ==================== */
    private double _thunderTimer = 0;
    private double _thunderFlashOpacity = 0.6;
    private int _thunderEdge = 0;
    /* ==================== 俊龙虎虚线矩阵 — 琥珀金↔金白 循环呼吸光效 ==================== */
    private const int TRINITY_BARS_PER_EDGE = 22;
    private double _trinityGlowTimer = 0;
    private double _trinityGlowOpacity = 0;
    private DispatcherTimer? _logoPulseTimer;
    private double _logoPulsePhase = 0;
    private bool _welcomeEntrancePlayed = false;
    private byte[]? _seedQrCodeBytes;
    private string? _currentMnemonic;
    private Action? _safeAreaHandler;
    private bool _capsOn = false;
    private bool _lastShift = false;
    private bool _langSyncing;
}
