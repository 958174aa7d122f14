using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MelleVo.Core.Models;

namespace MelleVo.Core.Services;

/// <summary>
/// Client of the IxlaZa daemon's HTTP API: plain JSON (snake_case names) to the DaemonUrl setting,
/// read on each request. A circuit breaker stops calling a daemon that failed
/// <see cref="FailuresToOpen"/> times in a row for <see cref="RetryAfter"/>. Each area adds its
/// calls in a file of its own (DaemonHttpService.Staking.cs, ...) using SendJsonAsync.
/// </summary>
public partial class DaemonHttpService
{
    private static readonly Lazy<DaemonHttpService> _instance = new(() => new DaemonHttpService());
    public static DaemonHttpService Instance => _instance.Value;

    public const int FailuresToOpen = 3;
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(15);

    /// <summary>snake_case both ways, as the daemon speaks.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly object _sync = new();
    private string _breakerUrl = "";
    private int _failures;
    private DateTime _openUntilUtc = DateTime.MinValue;
    private LinkState _linkState = LinkState.Disconnected;

    public DaemonHttpService()
    {
    }

    public enum LinkState { Connected, Disconnected, CircuitOpen }

    /// <summary>Raised when the link to the daemon comes up, fails, or the circuit opens.</summary>
    public event Action<LinkState>? OnLinkStateChanged;

    public LinkState CurrentLinkState { get { lock (_sync) return _linkState; } }

    public bool IsCircuitOpen { get { lock (_sync) return _openUntilUtc > DateTime.UtcNow; } }

    /// <summary>Seconds until the open circuit lets one call try again; 0 when closed.</summary>
    public int RetryInSeconds
    {
        get { lock (_sync) return Math.Max(0, (int)Math.Ceiling((_openUntilUtc - DateTime.UtcNow).TotalSeconds)); }
    }

    #region Calls

    /// <summary>Block height and sync state; null when the daemon can't be reached.</summary>
    public async Task<DaemonInfo?> GetInfoAsync() => await TryAsync(() => SendJsonAsync<DaemonInfo>(HttpMethod.Get, "/info"));

    /// <summary>(balance, whether the chain knows the address); throws when the daemon can't be reached.</summary>
    public async Task<(decimal Balance, bool Exists)> GetBalanceAsync(string address)
    {
        var reply = await SendJsonAsync<BalanceReply>(HttpMethod.Get, "/balance/" + Uri.EscapeDataString(address));
        return (reply?.Balance ?? 0m, reply?.Exists ?? false);
    }

    /// <summary>
    /// Sends a signed transaction. The daemon checks the SPHINCS+ signature of
    /// "{from}:{to}:{amount}:{ticks}" (amount in the invariant culture) and its runes against the
    /// sender's registered key, and the balance. Null when the daemon can't be reached.
    /// </summary>
    public async Task<SendResult?> SendTransactionAsync(string from, string to, decimal amount, string signature,
        bool isPrivate, long timestampTicks, string runesSignature, string sphincsPublicKey, bool isSphincs)
    {
        return await TryAsync(() => SendJsonAsync<SendResult>(HttpMethod.Post, "/send", new
        {
            From = from,
            To = to,
            Amount = amount,
            Signature = signature,
            Private = isPrivate,
            Ticks = timestampTicks,
            Runes = runesSignature,
            SphincsPk = sphincsPublicKey,
            Sphincs = isSphincs
        }));
    }

    /// <summary>Registers the SPHINCS+ public key that the address's sends are checked against.</summary>
    public async Task<bool> RegisterWalletAsync(string address, string sphincsPublicKeyHex)
    {
        var reply = await TryAsync(() => SendJsonAsync<DaemonReply>(HttpMethod.Post, "/register",
            new { Address = address, SphincsPk = sphincsPublicKeyHex }));
        return reply?.Success == true;
    }

    /// <summary>IXLAZA the address has burned; throws when the daemon can't be reached.</summary>
    public async Task<ulong> GetFlameScoreAsync(string address)
    {
        var reply = await SendJsonAsync<FlameEntry>(HttpMethod.Get, "/flame/" + Uri.EscapeDataString(address));
        return reply?.FlameScore ?? 0;
    }

    /// <summary>The <paramref name="count"/> highest flame scores; null when the daemon can't be reached.</summary>
    public async Task<TopFlameResponse?> GetTopFlameAsync(int count, string address) =>
        await TryAsync(() => SendJsonAsync<TopFlameResponse>(HttpMethod.Get,
            $"/topflame?count={count}&address={Uri.EscapeDataString(address ?? "")}"));

    /// <summary>Whispers sent at or after <paramref name="since"/> (Unix seconds); null when the daemon can't be reached.</summary>
    public async Task<WhisperResponse?> GetWhisperMessagesAsync(string address, string keyHint, ulong since) =>
        await TryAsync(() => SendJsonAsync<WhisperResponse>(HttpMethod.Get,
            $"/whispers?address={Uri.EscapeDataString(address)}&key_hint={Uri.EscapeDataString(keyHint)}&since={since}"));

    /// <summary>POSTs the object as JSON with its names as written; true when the daemon accepted it.</summary>
    public async Task<bool> PostRawJsonAsync(string path, object body)
    {
        var json = JsonSerializer.Serialize(body);
        var reply = await TryAsync(() => SendAsync<DaemonReply>(HttpMethod.Post, path,
            new StringContent(json, System.Text.Encoding.UTF8, "application/json")));
        return reply?.Success == true;
    }

    public async Task<bool> RegisterPrivacyWalletAsync(string address, string viewKeyHash)
    {
        var reply = await TryAsync(() => SendJsonAsync<DaemonReply>(HttpMethod.Post, "/privacy/register",
            new { Address = address, ViewKeyHash = viewKeyHash }));
        return reply?.Success == true;
    }

    public async Task<bool> DisablePrivacyModeAsync(string address)
    {
        var reply = await TryAsync(() => SendJsonAsync<DaemonReply>(HttpMethod.Post, "/privacy/disable", new { Address = address }));
        return reply?.Success == true;
    }

    /// <summary>The privacy registration the daemon holds for the address; null when it can't be reached.</summary>
    public async Task<PrivacyStatus?> GetPrivacyStatusAsync(string address) =>
        await TryAsync(() => SendJsonAsync<PrivacyStatus>(HttpMethod.Get, "/privacy/" + Uri.EscapeDataString(address)));

    /// <summary>IXLAZA price in USD; throws when the daemon can't be reached.</summary>
    public async Task<decimal> GetPriceAsync() =>
        (await SendJsonAsync<PriceReply>(HttpMethod.Get, "/price"))?.Price ?? 0m;

    #endregion

    #region Transport and circuit breaker

    /// <summary>
    /// One call to the daemon with a JSON body (snake_case). A refusal the daemon explains (4xx
    /// with a JSON body) is returned as its reply; no answer, a 5xx or an open circuit throws
    /// HttpRequestException.
    /// </summary>
    private Task<T?> SendJsonAsync<T>(HttpMethod method, string path, object? body = null) =>
        SendAsync<T>(method, path, body == null ? null : JsonContent.Create(body, options: JsonOptions));

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, HttpContent? content)
    {
        string baseUrl = SettingsService.Instance.DaemonUrl.TrimEnd('/');
        lock (_sync)
        {
            // Another daemon (a changed setting) starts with a closed circuit.
            if (baseUrl != _breakerUrl)
            {
                _breakerUrl = baseUrl;
                _failures = 0;
                _openUntilUtc = DateTime.MinValue;
            }
            if (_openUntilUtc > DateTime.UtcNow)
                throw new HttpRequestException($"Daemon circuit open; retrying in {RetryInSeconds}s");
        }

        string endpoint = path.Split('?')[0];
        var watch = Stopwatch.StartNew();
        try
        {
            using var request = new HttpRequestMessage(method, baseUrl + path) { Content = content };
            using var response = await Http.SendAsync(request);
            if ((int)response.StatusCode >= 500)
                throw new HttpRequestException($"Daemon error {(int)response.StatusCode} on {endpoint}", null, response.StatusCode);

            RecordOutcome(true);
            RpcMetricsService.Instance.Record(endpoint, true, watch.Elapsed);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new HttpRequestException("Daemon rate limit", null, response.StatusCode);
            if (response.StatusCode == HttpStatusCode.NotFound && response.Content.Headers.ContentType?.MediaType != "application/json")
                throw new HttpRequestException($"Daemon has no {endpoint}", null, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions);
        }
        catch (Exception ex) when (ex is HttpRequestException { StatusCode: null or >= HttpStatusCode.InternalServerError }
                                       or TaskCanceledException)
        {
            RecordOutcome(false);
            RpcMetricsService.Instance.Record(endpoint, false, watch.Elapsed);
            throw ex as HttpRequestException ?? new HttpRequestException($"Daemon timed out on {endpoint}", ex);
        }
    }

    private static async Task<T?> TryAsync<T>(Func<Task<T?>> call) where T : class
    {
        try
        {
            return await call();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            LogService.Instance.LogWarning("DAEMON", ex.Message);
            return null;
        }
    }

    private void RecordOutcome(bool success)
    {
        LinkState state;
        lock (_sync)
        {
            if (success)
            {
                _failures = 0;
                _openUntilUtc = DateTime.MinValue;
                state = LinkState.Connected;
            }
            else if (++_failures >= FailuresToOpen)
            {
                _openUntilUtc = DateTime.UtcNow + RetryAfter;
                state = LinkState.CircuitOpen;
            }
            else
            {
                state = LinkState.Disconnected;
            }
            if (state == _linkState) return;
            _linkState = state;
        }
        OnLinkStateChanged?.Invoke(state);
    }

    #endregion
}

/// <summary>GET /info.</summary>
public class DaemonInfo
{
    public long Height { get; set; }
    public bool Synced { get; set; }
}

/// <summary>Reply to POST /send.</summary>
public class SendResult
{
    public bool Success { get; set; }
    public string? TxHash { get; set; }
    public string? Error { get; set; }
}

/// <summary>Reply of the daemon's calls that only say yes or no (and why not).</summary>
public class DaemonReply
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

public class TopFlameResponse
{
    public List<FlameEntry> TopFlame { get; set; } = new();
}

public class WhisperResponse
{
    public List<WhisperMessage> Messages { get; set; } = new();
    /// <summary>The daemon's clock, Unix seconds: the next poll's cursor.</summary>
    public ulong ServerTime { get; set; }
}

public class PrivacyStatus
{
    public bool Enabled { get; set; }
    public string? ViewKeyHash { get; set; }
}

internal class BalanceReply
{
    public decimal Balance { get; set; }
    public bool Exists { get; set; }
}

internal class PriceReply
{
    public decimal Price { get; set; }
}
