/*
 * Mirrors a remote category hierarchy into a local table and serves it back as a filtered page or
 * a sorted tree. SyncFromJeecgAsync walks the remote tree breadth-first from parent id "0",
 * fetching each level's children through the gateway and inserting or updating one row per child.
 * PageAsync and LoadTreeAsync read only the local table, so they show whatever the last sync
 * wrote. The JSON helpers at the end turn loosely typed fields into strings and dates. Nothing is
 * kept between calls beyond the injected database client, configuration and gateway.
 */
using Microsoft.Extensions.Configuration;
using SqlSugar;
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.Admin.Services.Service.Category.Dto;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.SqlSugar;
using VELVERO.Admin.Services.Service.Jeecg;

namespace VELVERO.Admin.Services.Service.Category
{
    public class JeecgCategorySyncService : IJeecgCategorySyncService, ISingletonDependency
    {
        private readonly ISqlSugarClient _dbContext;
        private readonly IConfiguration _configuration;
        private readonly IJeecgBackendGateway _jeecgGateway;

        public JeecgCategorySyncService(
            ISqlSugarClient dbContext,
            IConfiguration configuration,
            IJeecgBackendGateway jeecgGateway)
        {
            _dbContext = dbContext;
            _configuration = configuration;
            _jeecgGateway = jeecgGateway;
        }

        /// <summary>
        /// Builds one page of local rows: each non-blank filter narrows the query, rows come newest
        /// UpdateTime first, and the paging call fills in the total number of matching rows.
        /// </summary>
        public async Task<SqlSugarPagedList<JeecgCategoryItemOutput>> PageAsync(PageJeecgCategoryItemInput input)
        {
            var name = input.Name;
            var code = input.Code;
            var pid = input.Pid;

            // Global query filters are cleared so every stored row is considered, the same as in
            // the sync and tree reads.
            var query = _dbContext.Queryable<JeecgSysCategoryItem>().ClearFilter();
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Name and code are substring matches; rows with a null value in that column never
                // match.
                query = query.Where(x => x.Name != null && x.Name.Contains(name!));
            }

            if (!string.IsNullOrWhiteSpace(code))
            {
                query = query.Where(x => x.Code != null && x.Code.Contains(code!));
            }

            if (!string.IsNullOrWhiteSpace(pid))
            {
                // Parent id must match exactly, so a caller can list the direct children of one
                // node.
                query = query.Where(x => x.Pid == pid);
            }

            // RefAsync lets ToPageListAsync write back the count of all matching rows, not just
            // the rows on this page.
            RefAsync<int> total = 0;
            var entities = await query
                .OrderByDescending(x => x.UpdateTime)
                .ToPageListAsync(input.Page, input.PageSize, total);

            var items = entities
                .Select(x => new JeecgCategoryItemOutput
                {
                    Id = x.Id,
                    Pid = x.Pid,
                    Name = x.Name,
                    Code = x.Code,
                    HasChild = x.HasChild,
                    CreateTime = x.CreateTime,
                    UpdateTime = x.UpdateTime
                })
                .ToList();

            // TotalPages rounds up: 45 matches with PageSize 20 gives 45 / 20 = 2.25, so 3 pages.
            return new SqlSugarPagedList<JeecgCategoryItemOutput>
            {
                Page = input.Page,
                PageSize = input.PageSize,
                Total = total.Value,
                TotalPages = (int)Math.Ceiling((double)total.Value / input.PageSize),
                Items = items
            };
        }

        public async Task<int> SyncFromJeecgAsync()
        {
            var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl")?.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return 0;
            }

            // Breadth-first queue of parent ids still to fetch; visited, compared ignoring case,
            // lets each parent id be requested at most once even if the remote data repeats or
            // loops.
            var queue = new Queue<string>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Seeded with "0", the parent id that the tree build also treats as top level.
            queue.Enqueue("0");
            visited.Add("0");
            var synced = 0;

            while (queue.Count > 0)
            {
                var pid = queue.Dequeue();
                var requestUrl = $"{baseUrl}/sys/category/anon/childList?pid={Uri.EscapeDataString(pid)}";
                // An empty response skips this parent and its whole subtree, while the other
                // queued parents still continue.
                var json = await _jeecgGateway.ExecuteGetStringAsync(requestUrl);
                if (string.IsNullOrWhiteSpace(json))
                {
                    continue;
                }

                // Malformed JSON throws here and ends the whole sync; rows already written stay
                // written.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A missing or false success flag skips this level; a success value that is not a
                // JSON boolean throws.
                if (!root.TryGetProperty("success", out var successEl) || !successEl.GetBoolean())
                {
                    continue;
                }

                if (!root.TryGetProperty("result", out var listEl) || listEl.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var row in listEl.EnumerateArray())
                {
                    var id = GetString(row, "id");
                    // Rows without an id can't be keyed and are skipped.
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    var existing = await _dbContext.Queryable<JeecgSysCategoryItem>().ClearFilter().Where(x => x.Id == id).FirstAsync();
                    // Unknown ids get a fresh entity; either way every mapped column below is
                    // overwritten, so a field absent from the response becomes null locally.
                    existing ??= new JeecgSysCategoryItem { Id = id };

                    existing.Pid = GetString(row, "pid");
                    existing.Name = GetString(row, "name");
                    existing.Code = GetString(row, "code");
                    existing.HasChild = GetString(row, "hasChild");
                    existing.CreateBy = GetString(row, "createBy");
                    existing.CreateTime = GetDateTime(row, "createTime");
                    existing.UpdateBy = GetString(row, "updateBy");
                    existing.UpdateTime = GetDateTime(row, "updateTime");

                    // A second count by the entity's id decides between update and insert.
                    var existsCount = await _dbContext.Queryable<JeecgSysCategoryItem>().ClearFilter().Where(x => x.Id == existing.Id).CountAsync();
                    if (existsCount > 0)
                    {
                        await _dbContext.Updateable(existing).ExecuteCommandAsync();
                    }
                    else
                    {
                        await _dbContext.Insertable(existing).ExecuteCommandAsync();
                    }
                    // Counts each written row, including a row written again if it comes back
                    // under more than one parent.
                    synced++;

                    // Only hasChild exactly "1" queues a fetch; GetString turns a numeric 1 into
                    // "1" as well, but a value such as "true" would not descend.
                    if (existing.HasChild == "1" && !visited.Contains(existing.Id))
                    {
                        queue.Enqueue(existing.Id);
                        visited.Add(existing.Id);
                    }
                }
            }

            return synced;
        }

        public async Task<List<JeecgCategoryTreeNodeDto>> LoadTreeAsync()
        {
            return await BuildLocalTreeAsync();
        }

        /// <summary>
        /// Loads all local rows and links them in memory in one pass: nodes whose parent id is
        /// blank, "0", or not present locally become roots, so orphans stay visible at the top
        /// level.
        /// </summary>
        private async Task<List<JeecgCategoryTreeNodeDto>> BuildLocalTreeAsync()
        {
            var allItems = await _dbContext.Queryable<JeecgSysCategoryItem>().ClearFilter().ToListAsync();
            if (allItems == null || allItems.Count == 0)
            {
                return new List<JeecgCategoryTreeNodeDto>();
            }

            // Rows with blank ids are dropped; ids are keyed ignoring case, and ToDictionary
            // throws if two ids differ only in letter case.
            var nodeMap = allItems
                .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                .ToDictionary(
                    x => x.Id,
                    x => new JeecgCategoryTreeNodeDto
                    {
                        Id = x.Id,
                        Pid = x.Pid,
                        Name = x.Name,
                        Code = x.Code
                    },
                    StringComparer.OrdinalIgnoreCase);

            var roots = new List<JeecgCategoryTreeNodeDto>();
            foreach (var node in nodeMap.Values)
            {
                // Children are attached in dictionary order, so the sort afterwards sets the
                // sibling order.
                if (!string.IsNullOrWhiteSpace(node.Pid) && node.Pid != "0" && nodeMap.TryGetValue(node.Pid!, out var parent))
                {
                    parent.Children.Add(node);
                    continue;
                }

                roots.Add(node);
            }

            SortTreeNodes(roots);
            return roots;
        }

        /// <summary>
        /// Sorts siblings by code, then name, both ignoring case, and recurses into each non-empty
        /// child list; a null code sorts before any non-null code.
        /// </summary>
        private static void SortTreeNodes(List<JeecgCategoryTreeNodeDto> nodes)
        {
            nodes.Sort((a, b) =>
            {
                var codeCompare = string.Compare(a.Code, b.Code, StringComparison.OrdinalIgnoreCase);
                return codeCompare != 0 ? codeCompare : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });

            foreach (var node in nodes)
            {
                if (node.Children.Count > 0)
                {
                    SortTreeNodes(node.Children);
                }
            }
        }

        /// <summary>
        /// Returns null when the property is absent; string values come back as-is and other kinds
        /// as their JSON text, e.g. the number 1 becomes "1" and a JSON null becomes an empty
        /// string.
        /// </summary>
        private static string? GetString(JsonElement row, string propertyName)
        {
            if (!row.TryGetProperty(propertyName, out var el))
            {
                return null;
            }

            return el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
        }

        private static DateTime? GetDateTime(JsonElement row, string propertyName)
        {
            if (!row.TryGetProperty(propertyName, out var el))
            {
                return null;
            }

            // Only string values are parsed, using the current culture; numbers such as epoch
            // timestamps and unparsable text both yield null.
            if (el.ValueKind == JsonValueKind.String && DateTime.TryParse(el.GetString(), out var dt))
            {
                return dt;
            }

            return null;
        }
    }
}
