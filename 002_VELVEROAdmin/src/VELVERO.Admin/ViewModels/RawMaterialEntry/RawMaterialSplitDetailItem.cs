/*
 * Holds one editable row of a split detail grid: portions, weight and package count per portion,
 * storage location and the HasCard flag. Each property raises change notifications through
 * SetProperty only when its value differs, so grid edits reach bound code. Each instance gets a
 * fresh GUID Id in 32-hex-digit form, so rows with identical values stay distinguishable.
 */
using Prism.Mvvm;

namespace VELVERO.Admin.ViewModels.RawMaterialEntry
{
    /// <summary>
    /// 原料拆分明细项（用于拆分对话框的 DataGrid 绑定）
    /// </summary>
    public class RawMaterialSplitDetailItem : BindableBase
    {
        /// <summary>
        /// 唯一标识（用于 DataGrid 行标识和删除匹配）
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// The numeric fields are nullable, so a row can exist with blank cells instead of zeros.
        /// </summary>
        private int? _portions;
        private double? _portionWeight;
        private int? _portionPackages;
        private string? _warehouseLocation;
        private bool _hasCard;

        /// <summary>
        /// 份数
        /// </summary>
        public int? Portions
        {
            get => _portions;
            set => SetProperty(ref _portions, value);
        }

        /// <summary>
        /// 每份重量（kg）
        /// </summary>
        public double? PortionWeight
        {
            get => _portionWeight;
            set => SetProperty(ref _portionWeight, value);
        }

        /// <summary>
        /// 每份包数
        /// </summary>
        public int? PortionPackages
        {
            get => _portionPackages;
            set => SetProperty(ref _portionPackages, value);
        }

        /// <summary>
        /// 存放货位
        /// </summary>
        public string? WarehouseLocation
        {
            get => _warehouseLocation;
            set => SetProperty(ref _warehouseLocation, value);
        }

        /// <summary>
        /// 是否有卡板
        /// </summary>
        public bool HasCard
        {
            get => _hasCard;
            set => SetProperty(ref _hasCard, value);
        }
    }
}
