/*
 * Holds one page of query results plus its paging figures; every value is set by the producer, and
 * Items defaults to an empty list.
 */
namespace VELVERO.Admin.Core.SqlSugar;

/// <summary>
/// 分页结果
/// </summary>
public class SqlSugarPagedList<TEntity>
{
    public int Page { get; set; }

    public int PageSize { get; set; }

    public int Total { get; set; }

    public int TotalPages { get; set; }

    public IEnumerable<TEntity> Items { get; set; } = new List<TEntity>();

    public bool HasPrevPage { get; set; }

    public bool HasNextPage { get; set; }
}
