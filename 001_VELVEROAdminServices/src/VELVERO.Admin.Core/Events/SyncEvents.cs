/*
 * Prism pub/sub events for remote commands, network reachability, offline push results and changes
 * to each cached MES record type. Each change payload pairs an Action string with the Id of the
 * affected record. The Action values are not defined here, so publishers and subscribers must
 * agree on them. Events are obtained through IEventAggregator.GetEvent, as NetworkMonitor does for
 * NetworkStatusChangedEvent.
 */
using Prism.Events;

namespace VELVERO.Admin.Core.Events;

/// <summary>远程命令（WebSocket 推送的 {"cmd": …} JSON）</summary>
public class RemoteCommandReceivedEvent : PubSubEvent<RemoteCommandPayload> { }

public class RemoteCommandPayload
{
    /// <summary>
    /// Kept as raw JSON text; nothing here parses it.
    /// </summary>
    public string? CommandJson { get; set; }
}

/// <summary>网络状态变化</summary>
public class NetworkStatusChangedEvent : PubSubEvent<NetworkStatusChangedPayload> { }

public class NetworkStatusChangedPayload
{
    /// <summary>
    /// NetworkMonitor publishes this only when reachability changes, not on every probe.
    /// </summary>
    public bool IsOnline { get; set; }
}

/// <summary>离线推送冲突/结果</summary>
public class SyncConflictEvent : PubSubEvent<SyncConflictPayload> { }

public class SyncConflictPayload
{
    /// <summary>
    /// The three counts below are independent ints; nothing here enforces a relation between them.
    /// </summary>
    public string EntityName { get; set; } = string.Empty;

    public int PushedCount { get; set; }

    public int ConflictCount { get; set; }

    public int NewRecordsPushed { get; set; }
}

/// <summary>数据字典变更</summary>
public class DictChangedEvent : PubSubEvent<DictChangedPayload> { }

public class DictChangedPayload
{
    public string Action { get; set; } = string.Empty;

    public string? DictId { get; set; }
}

/// <summary>密炼物料变更</summary>
public class MixerMaterialChangedEvent : PubSubEvent<MixerMaterialChangedPayload> { }

public class MixerMaterialChangedPayload
{
    public string Action { get; set; } = string.Empty;

    public string? MixerMaterialId { get; set; }
}

/// <summary>原材料卡片变更</summary>
public class RawMaterialCardChangedEvent : PubSubEvent<RawMaterialCardChangedPayload> { }

public class RawMaterialCardChangedPayload
{
    public string Action { get; set; } = string.Empty;

    public string? CardId { get; set; }
}

/// <summary>供应商变更</summary>
public class SupplierChangedEvent : PubSubEvent<SupplierChangedPayload> { }

public class SupplierChangedPayload
{
    public string Action { get; set; } = string.Empty;

    public string? SupplierId { get; set; }
}

/// <summary>车辆变更</summary>
public class VehicleChangedEvent : PubSubEvent<VehicleChangedPayload> { }

public class VehicleChangedPayload
{
    public string Action { get; set; } = string.Empty;

    public string? VehicleId { get; set; }
}

/// <summary>库区变更</summary>
public class WarehouseAreaChangedEvent : PubSubEvent<WarehouseAreaChangedPayload> { }

public class WarehouseAreaChangedPayload
{
    public string Action { get; set; } = string.Empty;

    public string? WarehouseAreaId { get; set; }
}

/// <summary>磅单变更</summary>
public class MesXslWeightRecordChangedEvent : PubSubEvent<MesXslWeightRecordChangedPayload> { }

public class MesXslWeightRecordChangedPayload
{
    public string Action { get; set; } = string.Empty;

    public string? WeightRecordId { get; set; }
}

/// <summary>原料入场变更</summary>
public class RawMaterialEntryChangedEvent : PubSubEvent<RawMaterialEntryChangedPayload> { }

public class RawMaterialEntryChangedPayload
{
    public string Action { get; set; } = string.Empty;

    public string? EntryId { get; set; }
}
