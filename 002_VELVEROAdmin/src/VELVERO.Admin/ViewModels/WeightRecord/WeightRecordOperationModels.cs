/*
 * Plain data holders for weight record screens: one keeps an inbound receiver unit and an outbound
 * sender unit, and the other pairs a source record with display strings that default to "-".
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Navigation.Regions;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using System.Text.Json;
using HandyControl.Tools.Extension;

namespace VELVERO.Admin.ViewModels.WeightRecord
{
    public class UnitDirectionCache
    {
        public string? InboundReceiverUnit { get; set; }
        public string? OutboundSenderUnit { get; set; }
    }

    public class WeightRecordSimpleItem
    {
        /// <summary>
        /// Starts as null behind default!, so whoever creates the item must assign it.
        /// </summary>
        public MesXslWeightRecord Source { get; set; } = default!;
        public string BillNo { get; set; } = "-";
        public string PlateNumber { get; set; } = "-";
        public string FirstWeightDisplay { get; set; } = "-";
    }

}
