namespace VELVERO.Admin.Core.Services;

/// <summary>
/// 统一设备通道（JeecgBoot WebSocket）连接服务
/// </summary>
public interface ISignalRService
{
    /// <summary>连接统一设备通道</summary>
    Task ConnectUnifiedDeviceChannelAsync(CancellationToken cancellationToken);

    /// <summary>断开连接</summary>
    Task DisconnectAsync();
}
