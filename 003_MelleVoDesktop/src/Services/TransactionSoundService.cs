using System;
using System.IO;
using System.Threading.Tasks;
using ManagedBass;
using MelleVo.Core.Services;

namespace MelleVo.Desktop.Services
{
    /// <summary>
    /// Singleton service for playing transaction sounds (send/receive).
    /// Uses ManagedBass for efficient audio playback with proper resource cleanup.
    /// NOTE: ManagedBass provides P/Invoke bindings to the BASS library.
    ///       The 'bass' native library must be distributed alongside the application.
    /// </summary>
    public class TransactionSoundService
    {
        // ==================== SINGLETON ====================
        private static readonly Lazy<TransactionSoundService> _instance =
            new(() => new TransactionSoundService());

        /// <summary>
        /// Lazy uses its default thread-safe mode, so the constructor runs once even if the first
        /// accesses are concurrent.
        /// </summary>
        public static TransactionSoundService Instance => _instance.Value;

        // ==================== CONFIGURATION ====================
        private const int SOUND_COOLDOWN_MS = 3000; // 3 second cooldown between sounds

        // File paths (relative to TX folder)
        private string? _receiveSoundPath;
        private string? _sendSoundPath;
        private string? _miningSoundPath;
        private string? _depositChimePath;

        // Event to allow UI to subscribe to sound plays
        public static event Action<string, decimal>? OnTransactionSoundPlayed;

        // ==================== INTERNAL STATE ====================
        private DateTime _lastSoundPlayed = DateTime.MinValue;
        /// <summary>
        /// This lock guards _lastSoundPlayed, which is read and written from event-raising threads.
        /// </summary>
        private readonly object _soundLock = new();

        /// <summary>
        /// Private constructor - singleton pattern
        /// </summary>
        private TransactionSoundService()
        {
            // Paths are set before subscribing, so an event raised right after subscription
            // already finds them.
            InitializeSoundPaths();
            SubscribeToEvents();
        }

        /// <summary>
        /// Subscribe to core transaction sound events
        /// </summary>
        private void SubscribeToEvents()
        {
            // Nothing here unsubscribes, so these handlers stay attached for the process lifetime.
            TransactionSoundEvents.OnBalanceIncreased += (address, previousBalance, newBalance) =>
            {
                // Example: a previous balance of 10 and a new balance of 12.5 give +2.50.
                decimal receivedAmount = newBalance - previousBalance;
                // Math.Min keeps Substring from throwing for addresses shorter than 12 characters.
                Console.WriteLine($"[SOUND] 💰 Balance increase detected: +{receivedAmount:N2} IXLAZA for {address.Substring(0, Math.Min(12, address.Length))}...");

                // Play receive sound
                PlayReceiveSound();

                // Notify UI
                OnTransactionSoundPlayed?.Invoke(address, receivedAmount);
            };

            // Crystal bowl chime when a USDC deposit is verified
            TransactionSoundEvents.OnDepositVerified += amount =>
            {
                Console.WriteLine($"[SOUND] 🔮 Deposit verified: {amount:N2} USDC — playing crystal bowl chime");
                PlayDepositVerifiedSound();
            };

            TransactionSoundEvents.OnBlockMined += (height, reward) => PlayMiningSound();

            Console.WriteLine("[SOUND] 🔔 Subscribed to transaction events");
        }

        /// <summary>
        /// Initialize sound file paths (relative to base directory)
        /// </summary>
        private void InitializeSoundPaths()
        {
            try
            {
                // Get the base directory where the executable is running
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string txDir = Path.Combine(baseDir, "TX");

                // If TX is missing at startup, every path stays null and every Play call just logs
                // and returns.
                if (Directory.Exists(txDir))
                {
                    _receiveSoundPath = Path.Combine(txDir, "Recieve_TX.mp3");
                    _sendSoundPath = Path.Combine(txDir, "sendTX.mp3");
                    _miningSoundPath = Path.Combine(txDir, "MiningPing.wav");
                    _depositChimePath = Path.Combine(txDir, "Qchime.wav");

                    Console.WriteLine($"[SOUND] TX folder found: {txDir}");
                    Console.WriteLine($"[SOUND] Receive sound: {(_receiveSoundPath != null && File.Exists(_receiveSoundPath) ? "✓" : "✗")}");
                    Console.WriteLine($"[SOUND] Send sound: {(_sendSoundPath != null && File.Exists(_sendSoundPath) ? "✓" : "✗")}");
                    Console.WriteLine($"[SOUND] Deposit chime: {(_depositChimePath != null && File.Exists(_depositChimePath) ? "✓" : "✗")}");
                }
                else
                {
                    Console.WriteLine($"[SOUND] TX folder not found at: {txDir}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SOUND] Failed to initialize: {ex.Message}");
            }
        }

        // ==================== PUBLIC METHODS ====================

        /// <summary>
        /// Play the receive transaction sound
        /// Called when the wallet balance increases
        /// </summary>
        public void PlayReceiveSound()
        {
            PlaySoundWithCooldown(_receiveSoundPath, "Receive");
        }

        /// <summary>
        /// Play the send transaction sound
        /// Called when user sends a transaction
        /// </summary>
        public void PlaySendSound()
        {
            PlaySoundWithCooldown(_sendSoundPath, "Send");
        }

        /// <summary>
        /// Play the mining notification sound
        /// Called when user mines a block (subtle alert sound)
        /// </summary>
        public void PlayMiningSound()
        {
            PlaySoundWithCooldown(_miningSoundPath, "Mining");
        }

        /// <summary>
        /// Play the crystal bowl deposit chime — fires when a USDC deposit is
        /// verified. Shares the same 3-second cooldown as the other sounds.
        /// </summary>
        public void PlayDepositVerifiedSound()
        {
            PlaySoundWithCooldown(_depositChimePath, "DepositChime");
        }

        // ==================== PRIVATE METHODS ====================

        /// <summary>
        /// Play sound with cooldown protection to prevent spam
        /// </summary>
        private void PlaySoundWithCooldown(string? soundPath, string soundType)
        {
            // File.Exists is checked on every play, so a sound file deleted after startup is
            // reported instead of played.
            if (string.IsNullOrEmpty(soundPath) || !File.Exists(soundPath))
            {
                Console.WriteLine($"[SOUND] {soundType} sound file not found: {soundPath}");
                return;
            }

            // Check cooldown
            lock (_soundLock)
            {
                var now = DateTime.UtcNow;
                var timeSinceLastSound = (now - _lastSoundPlayed).TotalMilliseconds;

                if (timeSinceLastSound < SOUND_COOLDOWN_MS)
                {
                    Console.WriteLine($"[SOUND] Cooldown active ({SOUND_COOLDOWN_MS - timeSinceLastSound:N0}ms remaining) - skipping {soundType} sound");
                    return;
                }

                // The timestamp is set inside the lock before playback, so two concurrent callers
                // cannot both pass the check.
                _lastSoundPlayed = now;
            }

            // Play sound asynchronously
            Task.Run(() =>
            {
                try
                {
                    PlayAudioFile(soundPath);
                    Console.WriteLine($"[SOUND] 🔔 Played {soundType} sound");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[SOUND] Failed to play {soundType}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Play an audio file using ManagedBass with proper resource cleanup
        /// </summary>
        private void PlayAudioFile(string filePath)
        {
            // Use ManagedBass for actual playback
            // NOTE: ManagedBass requires the 'bass' native library to be installed
            //       or bundled with the application (libbass.so on Linux)
            try
            {
                if (Bass.Init())
                {
                    // CreateStream returns 0 on failure. In that case playback is skipped, but
                    // BASS is still freed below.
                    int stream = Bass.CreateStream(filePath);

                    if (stream != 0)
                    {
                        Bass.ChannelPlay(stream, false);

                        // Wait for playback to complete (max 5 seconds)
                        int timeout = 5000;
                        // Polling every 100 ms for 5000 ms gives at most 50 checks. A longer sound
                        // is cut off when its stream is freed.
                        while (Bass.ChannelIsActive(stream) == ManagedBass.PlaybackState.Playing && timeout > 0)
                        {
                            System.Threading.Thread.Sleep(100);
                            timeout -= 100;
                        }

                        // Free stream resources
                        Bass.StreamFree(stream);
                    }
                    
                    // Free BASS when done
                    Bass.Free();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SOUND] ManagedBass failed: {ex.Message}");
            }
        }

    }
}
