// Stand-in for the AI Oracle (GrokAIService's chat endpoint). No AI model can be had here, so it
// answers each OpenAI-style chat request from the question it was given, without any model:
//   dotnet run --project stubs/AiOracle -- [--port 18651]
// The AIEndpoint setting defaults to http://127.0.0.1:18651/v1/chat/completions;
// MELLEVO_AI_ENDPOINT overrides it.
using System.Globalization;

namespace AiOracle;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 18651;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i], CultureInfo.InvariantCulture);
            else { Console.Error.WriteLine($"Unknown argument '{args[i]}'"); return 2; }
        }

        using var oracle = OracleStandIn.Start(port);
        Console.WriteLine($"AI Oracle stand-in on {oracle.Endpoint}. Ctrl+C stops it.");
        oracle.WaitForShutdown();
        return 0;
    }
}
