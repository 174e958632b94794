/*
 * Persists user-mirror pull requests as JSON lines in a local file, then drains them with one full
 * pull. EnqueuePullAsync appends a line under a semaphore and starts DrainAsync in the background.
 * DrainAsync takes the same semaphore, so appends wait while a pull runs; it deletes the file only
 * after the handler reports success. If the handler reports failure or throws, the lines stay and
 * are retried on the next enqueue.
 */
using System.Text.Json;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.Jeecg;

/// <summary>
/// Jeecg 用户镜像拉取队列：开机、STOMP 用户变更信号、网络恢复时入队（落本地文件），
/// 入队后在后台交给 IJeecgUserMirrorPullHandler 执行一次全量拉取；拉取失败时保留队列，下次入队时重试。
/// 本地文件：{LocalAppData}/VELVERO.Admin/sync-cache/jeecg-user-pull-outbox.jsonl
/// </summary>
public class JeecgUserMirrorPullOutbox : IJeecgUserMirrorPullOutbox, ISingletonDependency
{
    private readonly IJeecgUserMirrorPullHandler _pullHandler;
    private readonly ILoggerService _logger;
    /// <summary>
    /// One semaphore covers both appends and draining; because drain holds it through the pull, a
    /// request added mid-pull lands after the delete and starts its own drain.
    /// </summary>
    private readonly SemaphoreSlim _queueLock = new(1, 1);
    private readonly string _queuePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VELVERO.Admin", "sync-cache", "jeecg-user-pull-outbox.jsonl");

    public JeecgUserMirrorPullOutbox(IJeecgUserMirrorPullHandler pullHandler, ILoggerService logger)
    {
        _pullHandler = pullHandler;
        _logger = logger;
    }

    public async Task EnqueuePullAsync(string trigger, string? payloadJson, CancellationToken cancellationToken)
    {
        await _queueLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Called on every enqueue so that deleting the folder doesn't break later appends.
            Directory.CreateDirectory(Path.GetDirectoryName(_queuePath)!);
            // One line per request; createdAt uses local time, and the payload is stored but never
            // read when draining.
            var line = JsonSerializer.Serialize(new { trigger, payloadJson, createdAt = DateTime.Now });
            await File.AppendAllTextAsync(_queuePath, line + Environment.NewLine, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _queueLock.Release();
        }

        _logger.Information($"[用户镜像] 拉取请求已入队 trigger={trigger}");
        // The drain runs in the background with no token; the caller's token only covers the
        // append above.
        _ = Task.Run(DrainAsync, CancellationToken.None);
    }

    /// <summary>
    /// 队列中的请求合并为一次全量拉取；成功后清空队列
    /// </summary>
    private async Task DrainAsync()
    {
        await _queueLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!File.Exists(_queuePath)) return;

            // Non-blank lines are counted only for the log; however many there are, they cost a
            // single pull.
            var pending = File.ReadAllLines(_queuePath).Count(l => !string.IsNullOrWhiteSpace(l));
            if (pending == 0) return;

            // A false result keeps the file, so its lines are retried on the next enqueue.
            if (await _pullHandler.ExecutePullAsync().ConfigureAwait(false))
            {
                // The file is deleted only after a successful pull.
                File.Delete(_queuePath);
                _logger.Information($"[用户镜像] 拉取完成，已处理 {pending} 条请求");
            }
            else
            {
                _logger.Warning($"[用户镜像] 拉取未完成，保留 {pending} 条请求待重试");
            }
        }
        catch (Exception ex)
        {
            // If the pull throws, the file is kept just as for a false result.
            _logger.Warning($"[用户镜像] 拉取异常：{ex.Message}");
        }
        finally
        {
            _queueLock.Release();
        }
    }
}
