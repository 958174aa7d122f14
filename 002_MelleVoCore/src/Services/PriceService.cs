namespace MelleVo.Core.Services;

/// <summary>The IXLAZA price in USD, as the daemon quotes it.</summary>
public class PriceService
{
    public static PriceService Instance { get; } = new();

    /// <summary>The last price fetched; 0 until one is.</summary>
    public decimal CurrentPrice { get; private set; }

    /// <summary>Fetches the price; when the daemon can't be reached, the last one is kept and returned.</summary>
    public async Task<decimal> GetPriceAsync()
    {
        try
        {
            CurrentPrice = await DaemonHttpService.Instance.GetPriceAsync();
        }
        catch (HttpRequestException ex)
        {
            LogService.Instance.LogWarning("PRICE", $"Price unavailable: {ex.Message}");
        }
        return CurrentPrice;
    }
}
