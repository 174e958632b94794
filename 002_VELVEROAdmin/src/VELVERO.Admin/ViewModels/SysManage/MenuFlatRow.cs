/*
 * Pairs a menu with its depth in the tree for a flat, indented list. IndentedTitle puts two
 * full-width spaces before the title per level, so depth 2 gives four, and TypeText shows the
 * description of the menu type.
 */
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Extension;

namespace VELVERO.Admin.ViewModels.SysManage;

/// <summary>
/// 菜单管理的一行（按树序展开的扁平列表，按层级缩进）
/// </summary>
public class MenuFlatRow
{
    public MenuFlatRow(SysMenu menu, int depth)
    {
        Menu = menu;
        Depth = depth;
    }

    /// <summary>菜单</summary>
    public SysMenu Menu { get; }

    /// <summary>层级（根为 0）</summary>
    public int Depth { get; }

    /// <summary>按层级缩进的标题</summary>
    public string IndentedTitle => new string('　', Depth * 2) + Menu.Title;

    /// <summary>类型文本</summary>
    public string TypeText => Menu.Type.GetDescription();
}
