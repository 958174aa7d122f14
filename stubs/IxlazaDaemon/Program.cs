// Stand-in for the IxlaZa daemon, the server the wallet talks to over HTTP:
//   dotnet run --project stubs/IxlazaDaemon -- --port 18650 --fund SX...=100 [--fund ...] [--price 0.05]
using System.Globalization;

namespace IxlazaDaemon;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 18650;
        decimal price = DaemonStandIn.DefaultPrice;
        var funds = new Dictionary<string, decimal>();
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                case "--price": price = decimal.Parse(value, CultureInfo.InvariantCulture); i++; break;
                case "--fund":
                    var parts = value.Split('=', 2);
                    if (parts.Length != 2) { Console.Error.WriteLine($"--fund wants ADDRESS=AMOUNT, not '{value}'"); return 2; }
                    funds[parts[0]] = funds.GetValueOrDefault(parts[0]) + decimal.Parse(parts[1], CultureInfo.InvariantCulture);
                    i++;
                    break;
                default: Console.Error.WriteLine($"Unknown argument '{args[i]}'"); return 2;
            }
        }

        using var daemon = DaemonStandIn.Start(port, funds, price);
        Console.WriteLine($"IxlaZa daemon stand-in on {daemon.Url} ({funds.Count} funded addresses). Ctrl+C stops it.");
        daemon.WaitForShutdown();
        return 0;
    }
}
