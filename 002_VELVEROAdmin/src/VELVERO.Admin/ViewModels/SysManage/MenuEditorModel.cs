/*
 * Holds a form for adding or editing one menu entry, with bindable copies of a SysMenu's editable
 * fields. LoadFrom copies a menu into the form and remembers it as the source. ResetForNew does
 * the same with a fresh SysMenu that carries only the parent and the type. ToSysMenu builds a new
 * SysMenu from the form fields plus the source's Redirect, IsIframe, OutLink, IsKeepAlive and
 * IsAffix, which the form never edits. Type and Status are kept as ints for combo-box binding and
 * are cast back to their enums on output.
 */
using Prism.Mvvm;
using VELVERO.Admin.Core;

namespace VELVERO.Admin.ViewModels.SysManage;

/// <summary>
/// 菜单编辑表单（目录 / 页面 / 按钮）；类型与状态以 int 绑定下拉框
/// </summary>
public class MenuEditorModel : BindableBase
{
    /// <summary>
    /// The menu last loaded; ToSysMenu copies from it the fields the form does not edit. It starts
    /// as an empty SysMenu, so ToSysMenu works even before any load.
    /// </summary>
    private SysMenu _source = new();
    private long _id;
    private long _pid;
    private int _type = (int)MenuTypeEnum.Directory;
    private string _title = string.Empty;
    private string? _name;
    private string? _path;
    private string? _component;
    private string? _icon;
    private string? _permission;
    /// <summary>
    /// These defaults hold only until the first LoadFrom, which overwrites every field; after
    /// ResetForNew the values are those of a newly created SysMenu.
    /// </summary>
    private int _orderNo = 100;
    private int _status = (int)StatusEnum.Enable;
    private bool _isHide;
    private string? _remark;

    /// <summary>菜单 Id（新增时为 0）</summary>
    public long Id
    {
        get => _id;
        private set
        {
            // IsNew is computed from Id and has no backing field, so its change is raised here
            // whenever Id actually changes.
            if (SetProperty(ref _id, value))
                RaisePropertyChanged(nameof(IsNew));
        }
    }

    /// <summary>是否新增</summary>
    public bool IsNew => Id == 0;

    /// <summary>上级菜单 Id（0 为根目录）</summary>
    public long Pid
    {
        get => _pid;
        set => SetProperty(ref _pid, value);
    }

    /// <summary>菜单类型（MenuTypeEnum 的值）</summary>
    public int Type
    {
        get => _type;
        set => SetProperty(ref _type, value);
    }

    /// <summary>菜单名称</summary>
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>路由名称</summary>
    public string? Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    /// <summary>路由地址</summary>
    public string? Path
    {
        get => _path;
        set => SetProperty(ref _path, value);
    }

    /// <summary>组件</summary>
    public string? Component
    {
        get => _component;
        set => SetProperty(ref _component, value);
    }

    /// <summary>图标</summary>
    public string? Icon
    {
        get => _icon;
        set => SetProperty(ref _icon, value);
    }

    /// <summary>权限标识</summary>
    public string? Permission
    {
        get => _permission;
        set => SetProperty(ref _permission, value);
    }

    /// <summary>排序</summary>
    public int OrderNo
    {
        get => _orderNo;
        set => SetProperty(ref _orderNo, value);
    }

    /// <summary>状态（StatusEnum 的值）</summary>
    public int Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    /// <summary>是否隐藏</summary>
    public bool IsHide
    {
        get => _isHide;
        set => SetProperty(ref _isHide, value);
    }

    /// <summary>备注</summary>
    public string? Remark
    {
        get => _remark;
        set => SetProperty(ref _remark, value);
    }

    /// <summary>
    /// 载入已有菜单
    /// </summary>
    public void LoadFrom(SysMenu menu)
    {
        _source = menu;
        Id = menu.Id;
        Pid = menu.Pid;
        // The enum is stored as its int value so the combo box can bind to it; ToSysMenu casts it
        // back.
        Type = (int)menu.Type;
        Title = menu.Title;
        Name = menu.Name;
        Path = menu.Path;
        Component = menu.Component;
        Icon = menu.Icon;
        Permission = menu.Permission;
        OrderNo = menu.OrderNo;
        Status = (int)menu.Status;
        IsHide = menu.IsHide;
        Remark = menu.Remark;
    }

    /// <summary>
    /// 重置为新增
    /// </summary>
    public void ResetForNew(long pid, MenuTypeEnum type)
    {
        // Going through LoadFrom resets every field and the source together, so carried values
        // from a previously edited menu do not reach the new one.
        LoadFrom(new SysMenu { Pid = pid, Type = type });
    }

    /// <summary>
    /// 生成要保存的菜单（未在表单中编辑的字段沿用载入时的值）
    /// </summary>
    public SysMenu ToSysMenu()
    {
        // Only Title is trimmed, and a null Title becomes empty; for example "  Users " is saved
        // as "Users". The other text fields go out exactly as entered.
        return new SysMenu
        {
            Id = Id,
            Pid = Pid,
            Type = (MenuTypeEnum)Type,
            Title = Title?.Trim() ?? string.Empty,
            Name = Name,
            Path = Path,
            Component = Component,
            Redirect = _source.Redirect,
            Permission = Permission,
            Icon = Icon,
            IsIframe = _source.IsIframe,
            OutLink = _source.OutLink,
            IsHide = IsHide,
            IsKeepAlive = _source.IsKeepAlive,
            IsAffix = _source.IsAffix,
            OrderNo = OrderNo,
            Status = (StatusEnum)Status,
            Remark = Remark
        };
    }
}
