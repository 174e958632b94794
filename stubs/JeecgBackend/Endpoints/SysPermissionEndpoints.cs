// JeecgBoot 后端替身：GET /sys/permission/getUserPermissionByToken（菜单树 + 按钮权限编码）
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;

namespace JeecgBackend.Endpoints;

public static class SysPermissionEndpoints
{
    public static void MapSysPermission(this IEndpointRouteBuilder app)
    {
        // 客户端读 result.codeList[] 与 result.menu[]{path,component,name,meta{title,component},children}
        app.MapGet("/sys/permission/getUserPermissionByToken", (HttpContext http, JeecgStore store) =>
        {
            var user = http.CurrentUser();
            var granted = store.PermissionsOf(user);
            var menus = granted.Where(p => p.MenuType != 2).ToList();
            var buttons = granted.Where(p => p.MenuType == 2 && !string.IsNullOrWhiteSpace(p.Perms)).OrderBy(p => p.SortNo).ToList();
            var allButtons = store.Permissions.Where(p => p.MenuType == 2 && p.DelFlag == 0 && !string.IsNullOrWhiteSpace(p.Perms));

            return Jr.Ok(new Dictionary<string, object?>
            {
                ["menu"] = BuildTree(menus, null),
                ["auth"] = buttons.Select(ToAuth).ToList(),
                ["allAuth"] = allButtons.Select(ToAuth).ToList(),
                ["codeList"] = buttons.Select(p => p.Perms!).Distinct().ToList(),
                ["sysSafeMode"] = false
            }, "查询成功");
        }).RequireJeecgToken();
    }

    /// <summary>按 parentId 组装树；顶层为 parentId 为空（或父节点不在授权集合里）的节点</summary>
    private static List<Dictionary<string, object?>> BuildTree(List<SysPermission> menus, string? parentId)
    {
        var ids = menus.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
        return menus
            .Where(m => parentId is null
                ? string.IsNullOrEmpty(m.ParentId) || !ids.Contains(m.ParentId)
                : m.ParentId == parentId)
            .OrderBy(m => m.SortNo)
            .Select(m => ToNode(m, BuildTree(menus, m.Id)))
            .ToList();
    }

    /// <summary>Jeecg PermissionDataUtil 的路由 JSON</summary>
    private static Dictionary<string, object?> ToNode(SysPermission p, List<Dictionary<string, object?>> children)
    {
        var node = new Dictionary<string, object?>
        {
            ["id"] = p.Id,
            ["path"] = p.Url,
            ["component"] = p.Component,
            ["name"] = RouteName(p.Url),
            ["route"] = "1",
            ["meta"] = new Dictionary<string, object?>
            {
                ["keepAlive"] = p.KeepAlive,
                ["internalOrExternal"] = false,
                ["title"] = p.Name,
                ["icon"] = p.Icon,
                ["componentName"] = p.ComponentName
            }
        };
        if (!string.IsNullOrEmpty(p.Redirect)) node["redirect"] = p.Redirect;
        if (p.Hidden) node["hidden"] = true;
        if (children.Count > 0) node["children"] = children;
        return node;
    }

    private static Dictionary<string, object?> ToAuth(SysPermission p) => new()
    {
        ["action"] = p.Perms,
        ["describe"] = p.Name,
        ["type"] = p.PermsType ?? "1",
        ["status"] = p.Status ?? "1"
    };

    /// <summary>Jeecg urlToRouteName：去掉首个 /，其余 / 换成 -</summary>
    private static string? RouteName(string? url)
        => string.IsNullOrEmpty(url) ? url : url.TrimStart('/').Replace('/', '-');
}
