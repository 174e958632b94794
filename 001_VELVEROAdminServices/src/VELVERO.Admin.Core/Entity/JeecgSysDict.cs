/*
 * Local mirrors of Jeecg dictionaries and their items, keyed by varchar string Ids.
 */
namespace VELVERO.Admin.Core.Entity;

/// <summary>
/// Jeecg 数据字典（sys_dict）本地镜像，主键为 varchar
/// </summary>
public class JeecgSysDict
{
    public string Id { get; set; } = string.Empty;

    public string? DictName { get; set; }

    public string? DictCode { get; set; }
}

/// <summary>
/// Jeecg 数据字典项（sys_dict_item）本地镜像，主键为 varchar
/// </summary>
public class JeecgSysDictItem
{
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Items carry only DictId, so the DictCode and DictName on JeecgDictItemOutput must come from
    /// the matching JeecgSysDict.
    /// </summary>
    public string? DictId { get; set; }

    public string? ItemText { get; set; }

    public string? ItemValue { get; set; }

    public int? SortOrder { get; set; }

    /// <summary>状态：1=启用</summary>
    public int? Status { get; set; }
}
