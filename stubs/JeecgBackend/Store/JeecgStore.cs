// JeecgBoot 后端替身：内存数据库（启动时从 seed.json 装载；线程安全；变更经 Changed 事件广播到 WebSocket）
using System.Security.Cryptography;
using System.Text.Json;
using JeecgBackend.Infrastructure;

namespace JeecgBackend.Store;

/// <summary>seed.json 的形状（各节可省略）</summary>
public sealed class SeedData
{
    public List<SysTenant>? Tenants { get; init; }
    public List<SysDepart>? Departs { get; init; }
    public List<SysUser>? Users { get; init; }
    public List<SysRole>? Roles { get; init; }
    public List<SysUserRole>? UserRoles { get; init; }
    public List<SysPermission>? Permissions { get; init; }
    public List<SysCategory>? Categories { get; init; }
    public List<SysDict>? Dicts { get; init; }
    public List<SysDictItem>? DictItems { get; init; }
    public List<SysLog>? LoginLogs { get; init; }
    public List<PrintTemplateRow>? PrintTemplates { get; init; }
    public List<PrintBizTemplateBindRow>? PrintBizTemplateBinds { get; init; }
    public ClientVersion? ClientVersion { get; init; }
    public List<MesXslWarehouse>? Warehouses { get; init; }
    public List<MesXslWarehouseArea>? WarehouseAreas { get; init; }
    public List<MesXslRawMaterialCard>? RawMaterialCards { get; init; }
    public List<MesMixerMaterial>? MixerMaterials { get; init; }
    public List<MesXslSupplier>? Suppliers { get; init; }
    public List<MesXslCustomer>? Customers { get; init; }
    public List<MesXslVehicle>? Vehicles { get; init; }
    public List<MesXslWeightRecord>? WeightRecords { get; init; }
    public List<MesXslRawMaterialEntry>? RawMaterialEntries { get; init; }
}

public sealed class JeecgStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, TokenInfo> _tokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids start at the start-up time in Unix milliseconds shifted left 22 bits, and NewId then
    /// only counts up by one. MyBatis-Plus snowflake ids, as JeecgBoot uses them, instead pack a
    /// fresh timestamp, worker bits and a sequence into each id.
    /// </summary>
    private long _idSeq = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() << 22;

    public JeecgStore()
    {
        // 变更广播的 cmd 名与客户端协调器一致（backend.md §4.4）；无客户端处理者的表不广播
        Tenants = new EntityTable<SysTenant>("sys_tenant", _gate, t => t.Id.ToString(), null, Notify);
        Departs = new EntityTable<SysDepart>("sys_depart", _gate, d => d.Id, null, Notify);
        Users = new EntityTable<SysUser>("sys_user", _gate, u => u.Id, new ChangeSpec<SysUser>("SCADA_USER_CHANGED", "userId", u => u.Id), Notify);
        Roles = new EntityTable<SysRole>("sys_role", _gate, r => r.Id, null, Notify);
        UserRoles = new EntityTable<SysUserRole>("sys_user_role", _gate, r => r.Id, null, Notify);
        Permissions = new EntityTable<SysPermission>("sys_permission", _gate, p => p.Id, null, Notify);
        Categories = new EntityTable<SysCategory>("sys_category", _gate, c => c.Id, new ChangeSpec<SysCategory>("SYS_CATEGORY_CHANGED", "categoryId", c => c.Id), Notify);
        Dicts = new EntityTable<SysDict>("sys_dict", _gate, d => d.Id, new ChangeSpec<SysDict>("SYS_DICT_CHANGED", "dictId", d => d.Id), Notify);
        DictItems = new EntityTable<SysDictItem>("sys_dict_item", _gate, i => i.Id, new ChangeSpec<SysDictItem>("SYS_DICT_CHANGED", "dictId", i => i.DictId), Notify);
        LoginLogs = new EntityTable<SysLog>("sys_log", _gate, l => l.Id, null, Notify);
        PrintTemplates = new EntityTable<PrintTemplateRow>("print_template", _gate, t => t.Id, null, Notify);
        PrintBizTemplateBinds = new EntityTable<PrintBizTemplateBindRow>("print_biz_template_bind", _gate, b => b.Id, new ChangeSpec<PrintBizTemplateBindRow>("PRINT_BIZ_TEMPLATE_BIND_CHANGED", "bindId", b => b.Id), Notify);
        Warehouses = new EntityTable<MesXslWarehouse>("mes_xsl_warehouse", _gate, w => w.Id!, null, Notify);
        WarehouseAreas = new EntityTable<MesXslWarehouseArea>("mes_xsl_warehouse_area", _gate, a => a.Id!, new ChangeSpec<MesXslWarehouseArea>("MES_WAREHOUSE_AREA_CHANGED", "warehouseAreaId", a => a.Id), Notify);
        RawMaterialCards = new EntityTable<MesXslRawMaterialCard>("mes_xsl_raw_material_card", _gate, c => c.Id!, new ChangeSpec<MesXslRawMaterialCard>("RAW_MATERIAL_CARD_CHANGED", "cardId", c => c.Id), Notify);
        MixerMaterials = new EntityTable<MesMixerMaterial>("mes_mixer_material", _gate, m => m.Id!, new ChangeSpec<MesMixerMaterial>("MIXER_MATERIAL_CHANGED", "mixerMaterialId", m => m.Id), Notify);
        Suppliers = new EntityTable<MesXslSupplier>("mes_xsl_supplier", _gate, r => r.Id, new ChangeSpec<MesXslSupplier>("MES_SUPPLIER_CHANGED", "supplierId", r => r.Id), Notify);
        Customers = new EntityTable<MesXslCustomer>("mes_xsl_customer", _gate, r => r.Id, new ChangeSpec<MesXslCustomer>("MES_CUSTOMER_CHANGED", "customerId", r => r.Id), Notify);
        Vehicles = new EntityTable<MesXslVehicle>("mes_xsl_vehicle", _gate, r => r.Id, new ChangeSpec<MesXslVehicle>("MES_VEHICLE_CHANGED", "vehicleId", r => r.Id), Notify);
        WeightRecords = new EntityTable<MesXslWeightRecord>("mes_xsl_weight_record", _gate, r => r.Id, new ChangeSpec<MesXslWeightRecord>("MES_WEIGHT_RECORD_CHANGED", "weightRecordId", r => r.Id), Notify);
        RawMaterialEntries = new EntityTable<MesXslRawMaterialEntry>("mes_xsl_raw_material_entry", _gate, e => e.Id!, new ChangeSpec<MesXslRawMaterialEntry>("MES_RAW_MATERIAL_ENTRY_CHANGED", "entryId", e => e.Id), Notify);
    }

    public EntityTable<SysTenant> Tenants { get; }
    public EntityTable<SysDepart> Departs { get; }
    public EntityTable<SysUser> Users { get; }
    public EntityTable<SysRole> Roles { get; }
    public EntityTable<SysUserRole> UserRoles { get; }
    public EntityTable<SysPermission> Permissions { get; }
    public EntityTable<SysCategory> Categories { get; }
    public EntityTable<SysDict> Dicts { get; }
    public EntityTable<SysDictItem> DictItems { get; }
    public EntityTable<SysLog> LoginLogs { get; }
    public EntityTable<PrintTemplateRow> PrintTemplates { get; }
    public EntityTable<PrintBizTemplateBindRow> PrintBizTemplateBinds { get; }

    /// <summary>客户端最新版本（/sys/scada/version.xml 的内容；测试可替换）</summary>
    public ClientVersion ClientVersion { get; set; } = new();
    public EntityTable<MesXslWarehouse> Warehouses { get; }
    public EntityTable<MesXslWarehouseArea> WarehouseAreas { get; }
    public EntityTable<MesXslRawMaterialCard> RawMaterialCards { get; }
    public EntityTable<MesMixerMaterial> MixerMaterials { get; }
    public EntityTable<MesXslSupplier> Suppliers { get; }
    public EntityTable<MesXslCustomer> Customers { get; }
    public EntityTable<MesXslVehicle> Vehicles { get; }
    public EntityTable<MesXslWeightRecord> WeightRecords { get; }
    public EntityTable<MesXslRawMaterialEntry> RawMaterialEntries { get; }

    /// <summary>任何表经 Add/Update/Remove 改动后触发（在锁外触发）</summary>
    public event Action<ChangeNotice>? Changed;

    private void Notify(ChangeNotice notice) => Changed?.Invoke(notice);

    /// <summary>雪花风格的字符串主键（纯数字，客户端可按 long 解析）</summary>
    public string NewId() => Interlocked.Increment(ref _idSeq).ToString();

    // ---------- 种子 ----------

    /// <summary>从文件装载；path 为空时依次找输出目录的 seed.json、嵌入资源</summary>
    public void LoadSeed(string? path = null)
    {
        SeedData seed;
        var file = path ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        if (File.Exists(file))
        {
            using var fs = File.OpenRead(file);
            seed = JsonSerializer.Deserialize<SeedData>(fs, JeecgJson.Options) ?? new SeedData();
        }
        else if (path != null)
        {
            throw new FileNotFoundException("找不到种子文件", path);
        }
        else
        {
            using var res = typeof(JeecgStore).Assembly.GetManifestResourceStream("JeecgBackend.seed.json")
                            ?? throw new FileNotFoundException("找不到 seed.json（输出目录与嵌入资源都没有）");
            seed = JsonSerializer.Deserialize<SeedData>(res, JeecgJson.Options) ?? new SeedData();
        }

        Load(seed);
    }

    public void Load(SeedData seed)
    {
        Tenants.Load(seed.Tenants);
        Departs.Load(seed.Departs);
        Users.Load(seed.Users);
        Roles.Load(seed.Roles);
        UserRoles.Load(seed.UserRoles);
        Permissions.Load(seed.Permissions);
        Categories.Load(seed.Categories);
        Dicts.Load(seed.Dicts);
        DictItems.Load(seed.DictItems);
        LoginLogs.Load(seed.LoginLogs);
        PrintTemplates.Load(seed.PrintTemplates);
        PrintBizTemplateBinds.Load(seed.PrintBizTemplateBinds);
        ClientVersion = seed.ClientVersion ?? new ClientVersion();
        Warehouses.Load(seed.Warehouses);
        WarehouseAreas.Load(seed.WarehouseAreas);
        RawMaterialCards.Load(seed.RawMaterialCards);
        MixerMaterials.Load(seed.MixerMaterials);
        Suppliers.Load(seed.Suppliers);
        Customers.Load(seed.Customers);
        Vehicles.Load(seed.Vehicles);
        WeightRecords.Load(seed.WeightRecords);
        RawMaterialEntries.Load(seed.RawMaterialEntries);
        lock (_gate) _tokens.Clear();
    }

    // ---------- 令牌 ----------

    /// <summary>登录成功后发放随机 token</summary>
    public TokenInfo IssueToken(SysUser user)
    {
        // The token is 24 random bytes written as 48 lowercase hex characters. It is kept only in
        // this dictionary and has no expiry until it is revoked or a seed is loaded. JeecgBoot
        // instead signs a JWT and caches it in Redis with a timeout.
        var info = new TokenInfo(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(), user.Id, user.Username, DateTime.Now);
        lock (_gate) _tokens[info.Token] = info;
        return info;
    }

    public void RevokeToken(string token)
    {
        lock (_gate) _tokens.Remove(token);
    }

    /// <summary>按 token 找当前用户；用户已删除或冻结时视为 token 失效</summary>
    public SysUser? FindUserByToken(string token)
    {
        TokenInfo? info;
        lock (_gate) _tokens.TryGetValue(token, out info);
        if (info is null) return null;
        var user = Users.Find(info.UserId);
        return user is { DelFlag: 0, Status: 1 } ? user : null;
    }

    public int TokenCount
    {
        get { lock (_gate) return _tokens.Count; }
    }

    // ---------- 常用查询 ----------

    public SysUser? FindUserByUsername(string? username)
        => string.IsNullOrWhiteSpace(username)
            ? null
            : Users.FirstOrDefault(u => u.DelFlag == 0 && string.Equals(u.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>用户的有效租户（status=1 且未删除），用于登录返回的 tenantList</summary>
    public List<SysTenant> EffectiveTenantsOf(SysUser user)
    {
        var ids = user.TenantIds().ToHashSet();
        return Tenants.Where(t => ids.Contains(t.Id) && t.Status == 1 && t.DelFlag == 0).OrderBy(t => t.Id).ToList();
    }

    public List<SysDepart> DepartsOf(SysUser user)
    {
        var ids = user.DepartIdList().ToHashSet(StringComparer.Ordinal);
        return Departs.Where(d => ids.Contains(d.Id)).OrderBy(d => d.DepartOrder).ToList();
    }

    /// <summary>部门名称，逗号连接（Jeecg 列表里的 orgCodeTxt）</summary>
    public string? DepartNamesOf(SysUser user)
    {
        var names = DepartsOf(user).Select(d => d.DepartName).ToList();
        return names.Count == 0 ? null : string.Join(",", names);
    }

    /// <summary>用户可见的权限（按角色合并；"*" 为全部）。被授权的菜单自动带上其上级目录</summary>
    public List<SysPermission> PermissionsOf(SysUser user)
    {
        var roleIds = UserRoles.Where(r => r.UserId == user.Id).Select(r => r.RoleId).ToHashSet(StringComparer.Ordinal);
        var roles = Roles.Where(r => roleIds.Contains(r.Id));
        var all = Permissions.Where(p => p.DelFlag == 0 && p.Status != "0");
        if (roles.Any(r => r.PermissionIds.Contains("*")))
        {
            return all;
        }

        var granted = roles.SelectMany(r => r.PermissionIds).ToHashSet(StringComparer.Ordinal);
        var byId = all.ToDictionary(p => p.Id, StringComparer.Ordinal);
        foreach (var id in granted.ToList())
        {
            var parentId = byId.TryGetValue(id, out var p) ? p.ParentId : null;
            while (!string.IsNullOrEmpty(parentId) && byId.TryGetValue(parentId, out var parent) && granted.Add(parent.Id))
            {
                parentId = parent.ParentId;
            }
        }

        return all.Where(p => granted.Contains(p.Id)).ToList();
    }

    /// <summary>全部字典项，按 dictCode 分组（登录 / getUserInfo 的 sysAllDictItems）</summary>
    public Dictionary<string, List<Dictionary<string, object?>>> AllDictItems()
    {
        var dicts = Dicts.Where(d => d.DelFlag == 0);
        var items = DictItems.Where(i => i.Status == 1);
        var result = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.Ordinal);
        foreach (var d in dicts)
        {
            result[d.DictCode] = items.Where(i => i.DictId == d.Id).OrderBy(i => i.SortOrder)
                .Select(i => new Dictionary<string, object?>
                {
                    ["value"] = i.ItemValue,
                    ["text"] = i.ItemText,
                    ["title"] = i.ItemText,
                    ["label"] = i.ItemText,
                    ["color"] = i.ItemColor
                }).ToList();
        }

        return result;
    }
}
