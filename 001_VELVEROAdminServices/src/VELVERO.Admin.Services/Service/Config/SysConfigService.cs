/*
 * Reads and writes parameters in the local sys_config table by Code through SqlSugar. Reads
 * convert the stored text to the requested type.
 */
using System.Globalization;
using VELVERO.Admin.Core;

namespace VELVERO.Admin.Services.Service.Config;

/// <summary>
/// 系统参数配置服务（本地 sys_config 表；未配置时返回类型默认值）
/// </summary>
public class SysConfigService : ISysConfigService, ISingletonDependency
{
    private readonly ISqlSugarClient _dbContext;

    public SysConfigService(ISqlSugarClient dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<T> GetConfigValue<T>(string code)
    {
        var config = await _dbContext.Queryable<SysConfig>().Where(u => u.Code == code).FirstAsync();
        // A missing row or a blank value gives default(T), such as 0 for int and null for string.
        if (string.IsNullOrWhiteSpace(config?.Value)) return default!;

        // Unwraps Nullable<T>, so asking for int? converts the text as int.
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        // Trims the text and parses it with invariant culture. Text that does not parse, such as
        // "abc" read as int, makes ChangeType throw.
        return (T)Convert.ChangeType(config.Value.Trim(), type, CultureInfo.InvariantCulture);
    }

    public async Task<(bool, string)> SetConfigValueAsync(string code, string value)
    {
        if (string.IsNullOrWhiteSpace(code)) return (false, "参数编码不能为空");

        var config = await _dbContext.Queryable<SysConfig>().Where(u => u.Code == code).FirstAsync();
        // An unknown code creates a new row with a Snowflake id. A known code is updated in place.
        // value itself is not checked.
        if (config == null)
        {
            config = new SysConfig { Id = SnowflakeId.Next(), Code = code, Value = value, UpdateTime = DateTime.Now };
            await _dbContext.Insertable(config).ExecuteCommandAsync();
        }
        else
        {
            config.Value = value;
            config.UpdateTime = DateTime.Now;
            await _dbContext.Updateable(config).ExecuteCommandAsync();
        }

        return (true, "保存成功");
    }
}
