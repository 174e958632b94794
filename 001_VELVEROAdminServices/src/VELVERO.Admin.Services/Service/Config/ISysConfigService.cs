namespace VELVERO.Admin.Services.Service.Config;

public interface ISysConfigService
{
    Task<T> GetConfigValue<T>(string code);

    Task<(bool, string)> SetConfigValueAsync(string code, string value);
}
