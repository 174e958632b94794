namespace VELVERO.Admin.Core.ISyncService;

/// <summary>
/// 命名空间占位：WeightRecordSyncCoordinator 引用了本命名空间
/// </summary>
public static class NamespaceDoc
{
}
