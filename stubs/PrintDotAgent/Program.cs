// PrintDot 打印代理替身：命令行入口。dotnet run --project stubs/PrintDotAgent [--urls http://127.0.0.1:1122] [--out 任务文件夹]
namespace PrintDotAgent;

internal static class Program
{
    public static async Task Main(string[] args)
    {
        var url = ArgValue(args, "--urls") ?? PrintDotAgentHost.DefaultUrl;
        await using var app = await PrintDotAgentHost.StartAsync(url.Split(';')[0], ArgValue(args, "--out"));
        Console.WriteLine($"PrintDot 代理替身：{PrintDotAgentHost.WsUrlOf(app)}");
        await app.WaitForShutdownAsync();
    }

    private static string? ArgValue(string[] args, string name)
    {
        var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
