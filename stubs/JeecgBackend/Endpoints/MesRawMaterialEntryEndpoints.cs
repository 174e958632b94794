// JeecgBoot 后端替身：原料入场记录 /xslmes/mesXslRawMaterialEntry/anon/{list,queryById,add,edit,delete,generateBarcode,prepareNativePrint}（匿名，按 tenantId 划分）
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;

namespace JeecgBackend.Endpoints;

public static class MesRawMaterialEntryEndpoints
{
    private const string Prefix = "/xslmes/mesXslRawMaterialEntry";
    private static readonly object BarcodeGate = new();

    public static void MapMesRawMaterialEntry(this IEndpointRouteBuilder app)
    {
        // 客户端整表拉取后在本地过滤分页；编辑带 updateTime 时做乐观锁
        MesWarehouseMaterialEndpoints.MapCrud(app, Prefix, s => s.RawMaterialEntries, null);

        // 条码 = 物料编码-日期-3 位流水（同一物料当天已有的入场条码之后），不带租户；result 为字符串
        app.MapGet(Prefix + "/anon/generateBarcode", (HttpContext http, JeecgStore store) =>
        {
            var prefix = $"{Q.Str(http, "materialCode") ?? "RM"}-{DateTime.Now:yyyyMMdd}-";
            lock (BarcodeGate)
            {
                var last = store.RawMaterialEntries.Where(e => e.Barcode?.StartsWith(prefix, StringComparison.Ordinal) == true)
                    .Select(e => int.TryParse(e.Barcode![prefix.Length..], out var n) ? n : 0)
                    .DefaultIfEmpty(0)
                    .Max();
                return Jr.Ok(prefix + (last + 1).ToString("D3"), "");
            }
        });

        // 业务打印绑定 raw-material-entry 的模板 + 按字段映射取出的入场记录数据
        app.MapGet(Prefix + "/anon/prepareNativePrint", (HttpContext http, JeecgStore store)
            => PrintUpdateEndpoints.PrepareNativePrint(http, store, store.RawMaterialEntries.Find(Q.Str(http, "id")), "raw-material-entry"));
    }
}
