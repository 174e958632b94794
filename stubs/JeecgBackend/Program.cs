// JeecgBoot 后端替身：命令行入口。dotnet run --project stubs/JeecgBackend [--urls http://127.0.0.1:8080] [--seed path/to/seed.json]
// 也可用环境变量 JEECG_BACKEND_URL / JEECG_BACKEND_SEED
namespace JeecgBackend;

internal static class Program
{
    public static async Task Main(string[] args)
    {
        var url = ArgValue(args, "--urls") ?? Environment.GetEnvironmentVariable("JEECG_BACKEND_URL") ?? JeecgBackendHost.DefaultUrl;
        var seed = ArgValue(args, "--seed") ?? Environment.GetEnvironmentVariable("JEECG_BACKEND_SEED");

        // Only the first of several semicolon-separated URLs is used, whereas ASP.NET Core's
        // --urls listens on each one listed.
        await using var app = await JeecgBackendHost.StartAsync(url.Split(';')[0], seed);
        Console.WriteLine($"JeecgBoot 替身：{JeecgBackendHost.BaseUrlOf(app)}  WebSocket：{JeecgBackendHost.WebSocketUrlOf(app)}");
        await app.WaitForShutdownAsync();
    }

    private static string? ArgValue(string[] args, string name)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) return args[i + 1];
            if (args[i].StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) return args[i][(name.Length + 1)..];
        }

        return null;
    }
}
