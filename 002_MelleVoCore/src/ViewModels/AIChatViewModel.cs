using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Input;

namespace MelleVo.Core.ViewModels;

public class AIChatViewModel : ViewModelBase
{
    /// <summary>
    /// Elapsed time shown while the assistant is thinking, e.g. " · 3s".
    /// </summary>
    public string ThinkingElapsedText
    {
        get => _thinkingElapsedText;
        set => SetProperty(ref _thinkingElapsedText, value);
    }

    private string _inputText = "";
    public string InputText
    {
        get => _inputText;
        set => SetProperty(ref _inputText, value);
    }

    public ObservableCollection<AIChatMessage> Messages { get; } = new();
    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;
    private DateTime _lastSTTErrorTime = DateTime.MinValue;
    private string _lastSTTErrorMessage = "";
    
    private bool _isTyping;
    public bool IsTyping 
    { 
        get => _isTyping;
        set => SetProperty(ref _isTyping, value);
    }
    
    private bool _isSpeakerMuted;
    public bool IsSpeakerMuted 
    { 
        get => _isSpeakerMuted;
        set
        {
            if (SetProperty(ref _isSpeakerMuted, value))
            {
                MelleVo.Core.Services.CrossPlatformTTSService.Instance.IsMuted = value;
                OnPropertyChanged(nameof(SpeakerIcon));
                
                // Informational messages when muting/unmuting
                if (value)
                {
                    Messages.Add(new AIChatMessage { 
                        Sender = "", 
                        Content = "🔇You have muted voice response audio. Re-enable to hear the oracle's voice.", 
                        Timestamp = DateTime.Now.ToString("HH:mm"), 
                        IsUser = false 
                    });
                }
                else
                {
                    Messages.Add(new AIChatMessage { 
                        Sender = "", 
                        Content = "🔊 Voice response audio re-enabled. The oracle speaks again.", 
                        Timestamp = DateTime.Now.ToString("HH:mm"), 
                        IsUser = false 
                    });
                }
            }
        }
    }
    
    private bool _isMicrophoneMuted = true;
    public bool IsMicrophoneMuted 
    { 
        get => _isMicrophoneMuted;
        set
        {
            if (SetProperty(ref _isMicrophoneMuted, value))
            {
                OnPropertyChanged(nameof(MicrophoneIcon));
                OnPropertyChanged(nameof(MicrophoneStatusText));
                ToggleMicrophoneAsync(value);
                
                // Informational messages when muting/unmuting microphone
                if (value && _voiceReadyMessageShown) // Only show muting message if voice was actually ready
                {
                    Messages.Add(new AIChatMessage { 
                        Sender = "", 
                        Content = "Your 🎙⊘Microphone device has been toggled muted. Toggle it back on to speak.", 
                        Timestamp = DateTime.Now.ToString("HH:mm"), 
                        IsUser = false 
                    });
                }
                else if (!value && _voiceReadyMessageShown)
                {
                    Messages.Add(new AIChatMessage { 
                        Sender = "", 
                        Content = "🎙️ Microphone re-enabled. Listening for your voice.", 
                        Timestamp = DateTime.Now.ToString("HH:mm"), 
                        IsUser = false 
                    });
                }
            }
        }
    }
    
    private bool _isMicrophoneInitializing;
    public bool IsMicrophoneInitializing 
    { 
        get => _isMicrophoneInitializing;
        set => SetProperty(ref _isMicrophoneInitializing, value);
    }

    private int _wordsTranscribed;
    /// <summary>Live count of words transcribed in this chat session.</summary>
    public int WordsTranscribed 
    { 
        get => _wordsTranscribed;
        set
        {
            if (SetProperty(ref _wordsTranscribed, value))
            {
                OnPropertyChanged(nameof(WordsTranscribedText));
            }
        }
    }
    
    private bool _isVisible;
    public bool IsVisible 
    { 
        get => _isVisible; 
        set => SetProperty(ref _isVisible, value); 
    }
    
    public string SpeakerIcon => IsSpeakerMuted ? "🔇" : "🔊";
    public string MicrophoneIcon => IsMicrophoneMuted ? "🎤̸" : "🎙️";
    
    /// <summary>
    /// Tooltip text for the microphone status icon.
    /// </summary>
    public string MicrophoneStatusText => IsMicrophoneMuted ? "Click to enable voice" : "Listening...";
    
    /// <summary>
    /// Real-time display of words transcribed in this chat session.
    /// Incremented when STT receives a transcription.
    /// </summary>
    public string WordsTranscribedText => $"Words: {WordsTranscribed}";

    public ICommand SendMessageCommand { get; }
    public ICommand ToggleSpeakerCommand { get; }
    public ICommand ToggleMicrophoneCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand ClearHistoryCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    
    public event Action? OnCloseRequested;
    public event Action? OnSettingsRequested;
    public event Action? ClearHistoryRequested;

    // ── Oracle burn state ──
    private bool _oracleBurnActive;
    public bool IsOracleBurnActive
    {
        get => _oracleBurnActive;
        set => SetProperty(ref _oracleBurnActive, value);
    }

    /// <summary>
    /// Triggered when the prompt threshold is reached and an Oracle burn is required.
    /// The chat window shows the burn prompt and calls OnOracleBurnSuccess() or OnOracleBurnDeclined().
    /// </summary>
    public event Action? OracleBurnRequired;

    /// <summary>
    /// Called when the Oracle burn completes successfully. Unlocks the chat.
    /// </summary>
    public void OnOracleBurnSuccess()
    {
        IsOracleBurnActive = false;
        Console.WriteLine("[CHAT] Oracle burn succeeded — chat resumed");
    }

    /// <summary>
    /// Called when the user chooses "Maybe Later".
    /// Keeps the chat locked and closes it.
    /// </summary>
    public void OnOracleBurnDeclined()
    {
        IsOracleBurnActive = true; // Keeps chat locked until next burn
        Console.WriteLine("[CHAT] Oracle burn declined — chat closed, locked for 24h");
        Close();
    }

    public AIChatViewModel()
    {
        SendMessageCommand = new RelayCommand(async () => await SendMessageAsync(), 
            () => !string.IsNullOrWhiteSpace(InputText) && !IsTyping);
        
        ToggleSpeakerCommand = new RelayCommand(() => IsSpeakerMuted = !IsSpeakerMuted);
        ToggleMicrophoneCommand = new RelayCommand(() => IsMicrophoneMuted = !IsMicrophoneMuted);
        CloseCommand = new RelayCommand(() => Close());
        ClearHistoryCommand = new RelayCommand(() => ClearHistoryRequested?.Invoke());
        OpenSettingsCommand = new RelayCommand(() => OnSettingsRequested?.Invoke());
        
        // Subscribe to STT events
        MelleVo.Core.Services.CrossPlatformSTTService.Instance.TranscriptionReceived += OnTranscriptionReceived;
        MelleVo.Core.Services.CrossPlatformSTTService.Instance.StatusChanged += OnSTTStatusChanged;
        MelleVo.Core.Services.CrossPlatformSTTService.Instance.ErrorOccurred += OnSTTError;
        
        // Load chat history
        LoadChatHistory();
    }
    
    // ===== STT METHODS =====
    
    private async Task ToggleMicrophoneAsync(bool isMuted)
    {
        if (isMuted)
        {
            await MelleVo.Core.Services.CrossPlatformSTTService.Instance.StopListeningAsync();
            Console.WriteLine("[CHAT] Microphone muted");
        }
        else
        {
            // Check if AI is enabled before allowing microphone activation
            if (!MelleVo.Core.Services.SettingsService.Instance.Settings.AIEnabled)
            {
                Console.WriteLine("[CHAT] Cannot enable microphone - AI is disabled in settings");
                _isMicrophoneMuted = true;
                OnPropertyChanged(nameof(IsMicrophoneMuted));
                OnPropertyChanged(nameof(MicrophoneIcon));
                OnPropertyChanged(nameof(MicrophoneStatusText));
                return; // Do not attempt to start microphone
            }
            
            // Show loading banner while initializing
            IsMicrophoneInitializing = true;
            try
            {
                var success = await MelleVo.Core.Services.CrossPlatformSTTService.Instance.StartListeningAsync();
                if (success)
                {
                    Console.WriteLine("[CHAT] Microphone activated - listening for voice");
                }
                else
                {
                    _isMicrophoneMuted = true;
                    OnPropertyChanged(nameof(IsMicrophoneMuted));
                    OnPropertyChanged(nameof(MicrophoneIcon));
                    OnPropertyChanged(nameof(MicrophoneStatusText));
                }
            }
            finally
            {
                IsMicrophoneInitializing = false;
            }
        }
    }
    
    private void OnTranscriptionReceived(object? sender, MelleVo.Core.Services.TranscriptionResult result)
    {
        if (string.IsNullOrWhiteSpace(result.Text))
            return;
        
        Console.WriteLine($"[CHAT] STT Received: '{result.Text}' (confidence: {result.Confidence:P0})");
        
        // Run on UI thread
        var syncContext = _syncContext;
        if (syncContext != null)
        {
            syncContext.Post(_ => ApplyTranscriptionToInput(result), null);
        }
        else
        {
            ApplyTranscriptionToInput(result);
        }
    }
    
    private void ApplyTranscriptionToInput(MelleVo.Core.Services.TranscriptionResult result)
    {
        // Append transcribed text to input. If input already has text, add a space
        // before appending so "...commission from this" + "I want to know" becomes
        // "...commission from this I want to know" instead of two run-on sentences.
        if (!string.IsNullOrEmpty(InputText) && !InputText.EndsWith(" "))
        {
            InputText += " ";
        }
        InputText += result.Text;

        // Increment words transcribed counter for live chat stats
        WordsTranscribed += result.WordCount > 0 ? result.WordCount : result.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        
        Console.WriteLine($"[CHAT] Transcribed appended to InputText: '{InputText}'");
        
        // Optionally auto-send if enabled in settings
        var autoSend = MelleVo.Core.Services.SettingsService.Instance.Settings.AutoSendTranscription;
        if (autoSend)
        {
            // Check if it's a complete sentence
            if (result.Text.EndsWith(".") || result.Text.EndsWith("?") || result.Text.EndsWith("!"))
            {
                Console.WriteLine($"[CHAT] Auto-sending transcription (AutoSend={autoSend})");
                _ = SendMessageAsync();
            }
        }
        else
        {
            Console.WriteLine("[CHAT] Auto-send disabled - text ready in input box");
        }
    }

    private AIChatMessage? _loadingMessage; // Store reference for animation
    private Timer? _loadingAnimationTimer;
    private int _loadingAnimationTick = 0;

    private Timer? _thinkingTimer;
    private int _thinkingElapsedSeconds = 0;
    private string _thinkingElapsedText = "";

    private void StartLoadingAnimation()
    {
        _loadingAnimationTick = 0;
        _loadingAnimationTimer = new Timer(_ =>
        {
            _loadingAnimationTick++;
            
            if (_loadingMessage != null)
            {
                // Cycle dots: . → .. → ...
                int dots = (_loadingAnimationTick % 3) + 1;
                string dotString = new string('.', dots);
                // Pad right to keep consistent width (prevents text jumping)
                string paddedDots = dotString.PadRight(3); // Always 3 chars wide
                // Update message via UI thread
                var loadingMsg = _loadingMessage;
                var newContent = "Loading NVIDIA Parakeet voice engine" + paddedDots + "(first load may take 3-5 minutes)";
                
                // Update via UI thread if needed
                if (_syncContext != null)
                {
                    _syncContext.Post(_ =>
                    {
                        loadingMsg.Content = newContent;
                    }, null);
                }
                else
                {
                    loadingMsg.Content = newContent;
                }
            }
        }, null, 600, 600); // Update every 600ms
    }

    private void StopLoadingAnimation()
    {
        _loadingAnimationTimer?.Dispose();
        _loadingAnimationTimer = null;
        
        var msg = _loadingMessage;
        _loadingMessage = null;
        
        if (msg != null)
        {
            if (_syncContext != null)
            {
                _syncContext.Post(_ =>
                {
                    msg.IsLoading = false;
                }, null);
            }
            else
            {
                msg.IsLoading = false;
            }
        }
    }

    private void StartThinkingTimer()
    {
        _thinkingElapsedSeconds = 0;
        _thinkingTimer?.Dispose();
        _thinkingTimer = new Timer(_ =>
        {
            _thinkingElapsedSeconds++;
            var text = $" · {_thinkingElapsedSeconds}s";
            if (_syncContext != null)
            {
                _syncContext.Post(__ => ThinkingElapsedText = text, null);
            }
            else
            {
                ThinkingElapsedText = text;
            }
        }, null, 1000, 1000); // Update every 1 second
    }

    private void StopThinkingTimer()
    {
        _thinkingTimer?.Dispose();
        _thinkingTimer = null;
        ThinkingElapsedText = "";
    }

    private bool _voiceReadyMessageShown = false; // Track if voice ready message was shown

    private void OnSTTStatusChanged(object? sender, string status)
    {
        Console.WriteLine($"[CHAT] STT Status: {status}");
        
        // Show "You may now speak!" message and play ping when voice is truly ready
        if (!_voiceReadyMessageShown && 
            (status == "Microphone active" || status == "Parakeet ready"))
        {
            _voiceReadyMessageShown = true;
            StopLoadingAnimation(); // Stop animation - voice is ready
            
            var syncContext = _syncContext;
            if (syncContext != null)
            {
                syncContext.Post(_ =>
                {
                    Messages.Add(new AIChatMessage { 
                        Sender = "", 
                        Content = "🎙️ Voice engine ready. You may now speak!", 
                        Timestamp = DateTime.Now.ToString("HH:mm"), 
                        IsUser = false 
                    });
                    Console.WriteLine("[CHAT] Voice engine ACTUALLY ready - listening for speech");
                    
                    // Play subtle ping sound when voice is actually ready
                    _ = Task.Run(() => MelleVo.Core.Helpers.SoundService.PlayVoiceReadyPingSoundAsync());
                }, null);
            }
            else
            {
                Messages.Add(new AIChatMessage { 
                    Sender = "", 
                    Content = "🎙️ Voice engine ready. You may now speak!", 
                    Timestamp = DateTime.Now.ToString("HH:mm"), 
                    IsUser = false 
                });
                
                // Play subtle ping sound when voice is actually ready
                _ = Task.Run(() => MelleVo.Core.Helpers.SoundService.PlayVoiceReadyPingSoundAsync());
            }
        }
    }

    private void OnSTTError(object? sender, string error)
    {
        Console.WriteLine($"[CHAT] STT Error: {error}");
        
        // Throttle duplicate errors to prevent flooding the chat (10s window)
        if ((DateTime.Now - _lastSTTErrorTime).TotalSeconds < 10 && _lastSTTErrorMessage == error)
        {
            return; // Suppress duplicate within 10s
        }
        _lastSTTErrorTime = DateTime.Now;
        _lastSTTErrorMessage = error;
        
        // Add error to chat as a system message, on the UI thread (the event may come from any thread)
        var message = new AIChatMessage 
        { 
            Sender = "", 
            Content = $"⚠️ {error}", 
            Timestamp = DateTime.Now.ToString("HH:mm"), 
            IsUser = false 
        };
        if (_syncContext != null) _syncContext.Post(_ => Messages.Add(message), null);
        else Messages.Add(message);
    }
    
    private void AddWelcomeMessage()
    {
        Messages.Add(new AIChatMessage
        {
            Sender = "",
            Content = "Quantum CyberTiger online. Voice commands ready. Ask me anything about Synergy or crypto.",
            Timestamp = DateTime.Now.ToString("HH:mm"),
            IsUser = false
        });
    }
    
    // ===== CHAT LIFECYCLE METHODS =====
    
    /// <summary>
    /// Called when chat window opens - starts voice engine and TTS
    /// </summary>
    public async Task OnOpenedAsync()
    {
        Console.WriteLine("[CHAT] Chat window opened - initializing voice engine");
        
        // Check if AI is enabled before starting Parakeet
        if (!MelleVo.Core.Services.SettingsService.Instance.Settings.AIEnabled)
        {
            Console.WriteLine("[CHAT] AI is disabled - skipping Parakeet initialization");
            // Mute STT to ensure it's not accidentally started
            _isMicrophoneMuted = true;
            OnPropertyChanged(nameof(IsMicrophoneMuted));
            OnPropertyChanged(nameof(MicrophoneIcon));
            OnPropertyChanged(nameof(MicrophoneStatusText));
            // Show informational message about AI being disabled
            Messages.Add(new AIChatMessage { 
                Sender = "", 
                Content = "ℹ️ AI Assistant is disabled. Enable it in Settings > AI to use voice features.", 
                Timestamp = DateTime.Now.ToString("HH:mm"), 
                IsUser = false 
            });
            return; // Exit early - no Parakeet initialization
        }
        
        // Microphone starts unmuted by default
        _isMicrophoneMuted = false;
        OnPropertyChanged(nameof(IsMicrophoneMuted));
        OnPropertyChanged(nameof(MicrophoneIcon));
        OnPropertyChanged(nameof(MicrophoneStatusText));
        
        // SINGLE "Loading voice engine..." message with animation (updates in place)
        _loadingMessage = new AIChatMessage
        {
            Sender = "",
            Content = "Loading NVIDIA Parakeet voice engine... (first load may take 3-5 minutes)",
            Timestamp = DateTime.Now.ToString("HH:mm"),
            IsUser = false,
            IsLoading = true
        };
        Messages.Add(_loadingMessage);
        
        // Start animation timer - updates every 600ms (slower for clarity)
        StartLoadingAnimation();
        
        // Show loading banner for potential delay
        IsMicrophoneInitializing = true;
        
        // Start TTS engine (in background, don't block chat opening)
        _ = Task.Run(async () =>
        {
            try
            {
                // Stagger load: wait 8 seconds after chat opens so STT starts first
                await Task.Delay(8000);
                Console.WriteLine("[CHAT] Starting TTS engine pre-load (staggered)");
                await MelleVo.Core.Services.CrossPlatformTTSService.Instance.StartF5TTSAsync();
                Console.WriteLine("[CHAT] TTS engine pre-loaded");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CHAT] TTS pre-load failed (non-fatal): {ex.Message}");
                MelleVo.Core.Services.LogService.Instance.LogWarning("CHAT", $"TTS pre-load failed: {ex.Message}");
            }
        });
        
        // Start STT (microphone) with early exit on failure
        try
        {
            var sttStarted = await MelleVo.Core.Services.CrossPlatformSTTService.Instance.StartListeningAsync();
            if (!sttStarted)
            {
                // Microphone start failed - update UI and inform the user
                StopLoadingAnimation();
                _isMicrophoneMuted = true;
                OnPropertyChanged(nameof(IsMicrophoneMuted));
                OnPropertyChanged(nameof(MicrophoneIcon));
                Messages.Add(new AIChatMessage { 
                    Sender = "", 
                    Content = "⚠️ Voice engine failed to start. Type your questions instead.", 
                    Timestamp = DateTime.Now.ToString("HH:mm"), 
                    IsUser = false 
                });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CHAT] Voice init error: {ex.Message}");
            MelleVo.Core.Services.LogService.Instance.LogError("CHAT", "Voice engine initialization failed", ex);
            StopLoadingAnimation();
            _isMicrophoneMuted = true;
            OnPropertyChanged(nameof(IsMicrophoneMuted));
        }
        finally
        {
            // Hide loading banner regardless of success/failure
            IsMicrophoneInitializing = false;
        }
    }
    
    /// <summary>
    /// Called when chat window closes - stops voice engine
    /// </summary>
    public async Task OnClosedAsync()
    {
        Console.WriteLine("[CHAT] Chat window closed - stopping voice engine");
        // A ready status that never came (or comes after close) would leave the loading timer running
        StopLoadingAnimation();
        
        // Stop STT
        try
        {
            await MelleVo.Core.Services.CrossPlatformSTTService.Instance.StopListeningAsync();
            _isMicrophoneMuted = true; // Reset to muted state for next session
            Console.WriteLine("[CHAT] Voice engine stopped");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CHAT] Voice stop error: {ex.Message}");
            MelleVo.Core.Services.LogService.Instance.LogError("CHAT", "Voice engine stop error", ex);
        }
    }
    
    // ===== CHAT METHODS =====
    
    public async Task SendMessageAsync()
    {
        var message = InputText?.Trim();
        if (string.IsNullOrEmpty(message)) return;

        // ── ORACLE BURN GATE ──
        // Track prompts and check if Oracle burn is required
        if (!IsOracleBurnActive)
        {
            var ws = MelleVo.Core.Services.WalletService.Instance;
            var lastBurn = ws.GetLastOracleBurnTime();
            // If burn has expired (>24h), allow new prompts and increment count
            if (lastBurn == DateTime.MinValue || (DateTime.UtcNow - lastBurn).TotalHours >= 24)
            {
                ws.IncrementOraclePromptCount();
                var promptCount = ws.GetOraclePromptCount();

                // Threshold: 10 prompts triggers Oracle burn
                if (promptCount >= 10)
                {
                    // Check if flame level bypasses burn requirement
                    bool bypassBurn = await ws.ShouldBypassOracleBurnAsync();
                    if (!bypassBurn)
                    {
                        // Check if user previously declined — re-prompt after 24h cooldown
                        var declineTime = ws.GetOracleDeclineTime();
                        if (declineTime != DateTime.MinValue)
                        {
                            if ((DateTime.UtcNow - declineTime).TotalHours < 24)
                            {
                                // Still in decline cooldown — keep locked
                                IsOracleBurnActive = true;
                                OracleBurnRequired?.Invoke();
                                return;
                            }
                            else
                            {
                                // Decline cooldown expired — reset prompt count and offer again
                                ws.ResetOraclePromptCount();
                                ws.ClearOracleDeclineTime();
                                Console.WriteLine($"[CHAT] Oracle burn decline cooldown expired — prompt count reset");
                                // Don't trigger burn yet
                            }
                        }
                        else
                        {
                            Console.WriteLine($"[CHAT] Oracle burn triggered at {promptCount} prompts");
                            IsOracleBurnActive = true;
                            OracleBurnRequired?.Invoke();
                            return; // Don't send — user must burn first
                        }
                    }
                    else
                    {
                        // High Flame Level - bypass burn, reset count silently
                        ws.ResetOraclePromptCount();
                        Console.WriteLine("[CHAT] High FlameScore bypass — Oracle burn skipped, counter reset");
                    }
                }
            }
        }
        else
        {
            // Oracle burn is active - chat is locked
            return;
        }

        InputText = "";
        
        // Increment words transcribed counter for live stats
        var wordCount = message.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        WordsTranscribed += wordCount;
        
        // Add user message
        Messages.Add(new AIChatMessage
        {
            Sender = "You",
            Content = message,
            Timestamp = DateTime.Now.ToString("HH:mm"),
            IsUser = true
        });
        SaveChatHistory(); // 🔥 Persist user message

        IsTyping = true;

        // Live thinking timer
        _thinkingElapsedSeconds = 0;
        ThinkingElapsedText = " · 0s";
        StartThinkingTimer();
        bool ttsManagesTypingIndicator = false;

        try
        {
            // Try local command interpretation first. If the local assistant
            // handles the input, use its answer; otherwise ask the oracle.
            var (isLocalHandled, localResponse) = await MelleVo.Core.Services.GrokAIService.Instance.ProcessLocalCommandAsync(message);

            string response;
            if (isLocalHandled)
            {
                if (localResponse == "__CLEAR__")
                {
                    ClearHistory();
                    IsTyping = false;
                    return;
                }
                response = localResponse;
            }
            else
            {
                // Local assistant didn't handle it — fall back to the oracle
                response = await MelleVo.Core.Services.GrokAIService.Instance.InvokeOracleAsync(message);
            }

            // Increment words transcribed for AI response too
            var responseWordCount = response?.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length ?? 0;
            WordsTranscribed += responseWordCount;

            // Add AI response
            Messages.Add(new AIChatMessage
            {
                Sender = "",
                Content = response,
                Timestamp = DateTime.Now.ToString("HH:mm"),
                IsUser = false
            });
            SaveChatHistory(); // 🔥 Persist AI response
            
            // Speak only if not muted / speaking disabled
            if (!IsSpeakerMuted)
            {
                Console.WriteLine($"[ChatVM] Calling TTS for response (length: {response?.Length ?? 0})");
                ttsManagesTypingIndicator = true;
                var ttsCts = new CancellationTokenSource();

                // Event-driven: hide the thinking indicator the moment speech begins.
                void onTtsStarted(string _)
                {
                    MelleVo.Core.Services.CrossPlatformTTSService.Instance.OnSpeechStarted -= onTtsStarted;
                    ttsCts.Cancel();
                    if (_syncContext != null)
                        _syncContext.Post(__ => { StopThinkingTimer(); IsTyping = false; }, null);
                    else
                    { StopThinkingTimer(); IsTyping = false; }
                }
                MelleVo.Core.Services.CrossPlatformTTSService.Instance.OnSpeechStarted += onTtsStarted;

                // 42s safety-net: hide indicator if TTS somehow doesn't fire
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(42), ttsCts.Token);
                        Console.WriteLine($"[ChatVM] TTS 42s timeout — hiding thinking indicator");
                        MelleVo.Core.Services.CrossPlatformTTSService.Instance.OnSpeechStarted -= onTtsStarted;
                        if (_syncContext != null)
                            _syncContext.Post(__ => { StopThinkingTimer(); IsTyping = false; }, null);
                        else
                        { StopThinkingTimer(); IsTyping = false; }
                    }
                    catch (TaskCanceledException) { /* TTS started — normal path */ }
                });

                // TTS generation
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await MelleVo.Core.Services.CrossPlatformTTSService.Instance.SpeakAsync(response);
                    }
                    catch (Exception ttsEx)
                    {
                        Console.WriteLine($"[ChatVM] TTS failed: {ttsEx.Message}");
                        MelleVo.Core.Services.LogService.Instance.LogError("CHAT", "TTS SpeakAsync failed", ttsEx);
                    }
                    finally
                    {
                        MelleVo.Core.Services.CrossPlatformTTSService.Instance.OnSpeechStarted -= onTtsStarted;
                        ttsCts.Cancel();
                        if (_syncContext != null)
                            _syncContext.Post(__ => { StopThinkingTimer(); IsTyping = false; }, null);
                        else
                        { StopThinkingTimer(); IsTyping = false; }
                    }
                });
            }
            else
            {
                Console.WriteLine("[ChatVM] TTS skipped - speaker muted");
            }
        }
        catch (Exception ex)
        {
            MelleVo.Core.Services.LogService.Instance.LogError("CHAT", "Oracle API disruption", ex);
            Messages.Add(new AIChatMessage
            {
                Sender = "",
                Content = $"⚠️ Oracle disruption: {ex.Message}",
                Timestamp = DateTime.Now.ToString("HH:mm"),
                IsUser = false
            });
            SaveChatHistory(); // 🔥 Persist error message
        }
        finally
        {
            if (!ttsManagesTypingIndicator)
            {
                StopThinkingTimer();
                IsTyping = false;
            }
        }
    }
    
    public void ClearHistory()
    {
        Messages.Clear();
        // Also delete persisted file so next restart starts fresh
        try
        {
            if (File.Exists(ChatHistoryPath))
            {
                File.Delete(ChatHistoryPath);
                Console.WriteLine("[CHAT] Chat history cleared");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CHAT] Failed to delete chat history: {ex.Message}");
        }
        AddWelcomeMessage();
    }
    
    private void LoadChatHistory()
    {
        try
        {
            if (File.Exists(ChatHistoryPath))
            {
                var json = File.ReadAllText(ChatHistoryPath);
                var loadedMessages = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<AIChatMessage>>(json);
                if (loadedMessages != null && loadedMessages.Count > 0)
                {
                    foreach (var msg in loadedMessages)
                    {
                        Messages.Add(msg);
                    }
                    Console.WriteLine($"[CHAT] Loaded {loadedMessages.Count} messages from history");
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CHAT] Failed to load chat history: {ex.Message}");
        }

        // Fallback: show welcome message if no history or load failed
        AddWelcomeMessage();
    }

    private void SaveChatHistory()
    {
        try
        {
            var dir = Path.GetDirectoryName(ChatHistoryPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            var json = System.Text.Json.JsonSerializer.Serialize(new System.Collections.Generic.List<AIChatMessage>(Messages), options);
            File.WriteAllText(ChatHistoryPath, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CHAT] Failed to save chat history: {ex.Message}");
        }
    }
    
    private void Close()
    {
        IsVisible = false;
        
        // Call closed handler async (don't block UI)
        OnClosedAsync();
        
        // Unsubscribe from STT events
        MelleVo.Core.Services.CrossPlatformSTTService.Instance.TranscriptionReceived -= OnTranscriptionReceived;
        MelleVo.Core.Services.CrossPlatformSTTService.Instance.StatusChanged -= OnSTTStatusChanged;
        MelleVo.Core.Services.CrossPlatformSTTService.Instance.ErrorOccurred -= OnSTTError;
        
        OnCloseRequested?.Invoke();
    }

    internal static readonly string ChatHistoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelleVo", "chat_history.json");
}
