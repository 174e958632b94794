using VELVERO.Admin.Core.Entity;

namespace VELVERO.Admin.Core.Services;

/// <summary>重连推送结果</summary>
public record PushPendingResult(int PushedCount, int ConflictCount, int NewRecordsPushed);

/// <summary>密炼物料分页结果</summary>
public record MixerMaterialPageResult(List<MesMixerMaterial> Records, long Total, int PageNo, int PageSize);

/// <summary>库区分页结果</summary>
public record WarehouseAreaPageResult(List<MesXslWarehouseArea> Records, int Total, int PageNo, int PageSize);

/// <summary>原材料卡片分页结果</summary>
public record RawMaterialCardPageResult(List<MesXslRawMaterialCard> Records, int Total, int PageNo, int PageSize);

/// <summary>原料入场分页结果</summary>
public record RawMaterialEntryPageResult(List<MesXslRawMaterialEntry> Records, int Total, int PageNo, int PageSize);

/// <summary>物料分类树节点（大类 + 小类）</summary>
public record MaterialCategoryNode(string Id, string? Name, string? Code, List<MaterialCategoryNode> Children);
