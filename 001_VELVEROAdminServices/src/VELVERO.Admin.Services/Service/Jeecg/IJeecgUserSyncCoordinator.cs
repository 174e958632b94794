namespace VELVERO.Admin.Services.Service.Jeecg;

/// <summary>
/// 按业务配置与识别配置的时间点，定时/单次从 JeecgBoot 全量下载用户至本地（与登录页失败后的同步逻辑一致）。
/// </summary>
public interface IJeecgUserSyncCoordinator
{
    /// <summary>
    /// 启动协调器（幂等；可重复调用）。
    /// </summary>
    void Start();

    void Stop();
}
