/*
 * Local mirror of a Jeecg category dictionary node, linked to its parent through Pid by a varchar
 * string Id; HasChild is a string flag, not a bool.
 */
namespace VELVERO.Admin.Core.Entity;

/// <summary>
/// Jeecg 分类字典（sys_category）本地镜像，主键为 varchar
/// </summary>
public class JeecgSysCategoryItem
{
    public string Id { get; set; } = string.Empty;

    public string? Pid { get; set; }

    public string? Name { get; set; }

    public string? Code { get; set; }

    /// <summary>是否有子节点："1"=有</summary>
    public string? HasChild { get; set; }

    public string? CreateBy { get; set; }

    public DateTime? CreateTime { get; set; }

    public string? UpdateBy { get; set; }

    public DateTime? UpdateTime { get; set; }
}
