namespace VELVERO.Admin.Services.Service.Jeecg;

public interface IJeecgBackendGateway
{
    Task<HttpResponseMessage> ExecuteGetAsync(
        string relativeOrAbsoluteUrl,
        Dictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default);

    Task<string> ExecuteGetStringAsync(
        string relativeOrAbsoluteUrl,
        Dictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default);

    Task RunWebSocketLoopAsync(Func<string, Task> onMessage, CancellationToken cancellationToken);

    Task<bool> SendWebSocketMessageAsync(string message, CancellationToken cancellationToken = default);

    Task<bool> SendWebSocketOneShotAsync(string message, CancellationToken cancellationToken = default);
}
