/*
 * Opens the local SQLite database at a given path and brings it up to a working shape before
 * handing out the client. It creates or updates tables for the listed entity classes, then makes
 * sure the user-link tables exist with a bare id/user_id layout. The tables are created first
 * because the seeding step queries and inserts into sys menus. Menus are seeded from an embedded
 * JSON resource only when the menu table has no rows, so restarts and databases that already hold
 * menus are left untouched. Every database call is blocked on synchronously, so CreateClient
 * returns only after setup has finished.
 */
using System.Text.Json;
using SqlSugar;
using VELVERO.Admin.Core.Entity;

namespace VELVERO.Admin.Core.SqlSugar;

/// <summary>
/// 本地 SQLite 数据库（Admin.NET.db）初始化：缺表时建表，菜单表为空时写入程序自带菜单（SeedData/sys_menu.json）
/// </summary>
public static class SqlSugarSetup
{
    /// <summary>实体表</summary>
    private static readonly Type[] EntityTypes =
    [
        typeof(SysUser), typeof(SysOrg), typeof(SysRole), typeof(SysUserRole), typeof(SysMenu), typeof(SysRoleMenu),
        typeof(SysTenant), typeof(SysTenantMenu), typeof(SysConfig), typeof(JeecgSysUser), typeof(JeecgSysCategoryItem),
        typeof(JeecgSysDict), typeof(JeecgSysDictItem),
    ];

    /// <summary>无实体、但用户主键迁移（UPDATE … SET user_id）会更新的表</summary>
    private static readonly string[] UserLinkTables =
    [
        "sys_user_menu", "sys_user_ext_org", "sys_user_ldap", "sys_user_config_data", "sys_online_user", "sys_notice_user", "sys_schedule",
    ];

    /// <summary>
    /// 创建数据库连接并初始化表结构
    /// </summary>
    public static ISqlSugarClient CreateClient(string dbPath)
    {
        // With IsAutoCloseConnection, SqlSugar opens and closes the connection around each
        // operation instead of the caller holding it open.
        var db = new SqlSugarClient(new ConnectionConfig
        {
            ConnectionString = $"Data Source={dbPath}",
            DbType = DbType.Sqlite,
            IsAutoCloseConnection = true,
        });

        // Creates any missing entity tables; this must run before the menu query below, which
        // needs the table.
        db.CodeFirst.InitTables(EntityTypes);
        foreach (var table in UserLinkTables)
        {
            // IF NOT EXISTS leaves existing tables and their data alone; new ones get only the two
            // columns needed by user_id updates.
            db.Ado.ExecuteCommandAsync($"CREATE TABLE IF NOT EXISTS {table} (id INTEGER PRIMARY KEY, user_id INTEGER NOT NULL DEFAULT 0)").GetAwaiter().GetResult();
        }

        // The seed runs only when the table is empty, so restarting never inserts the menus a
        // second time.
        if (!db.Queryable<SysMenu>().AnyAsync().GetAwaiter().GetResult())
        {
            // The resource name must match the embedded file exactly; if it is missing the stream
            // is null and the code after this fails.
            using var stream = typeof(SqlSugarSetup).Assembly.GetManifestResourceStream("VELVERO.Admin.Core.SeedData.sys_menu.json")!;
            // Web defaults read camelCase JSON names case-insensitively into the PascalCase
            // properties.
            var menus = JsonSerializer.Deserialize<List<SysMenu>>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            foreach (var menu in menus)
            {
                // Each seeded row is stamped with the local time at which seeding ran.
                menu.CreateTime = DateTime.Now;
                db.Insertable(menu).ExecuteCommandAsync().GetAwaiter().GetResult();
            }
        }

        return db;
    }
}
