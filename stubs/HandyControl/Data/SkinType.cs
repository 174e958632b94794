// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
namespace HandyControl.Data;

/// <summary>皮肤类型；成员名与 Themes/Skin{名称}.xaml 文件名一致。</summary>
public enum SkinType
{
    Default,
    Dark,
    Violet
}

/// <summary>标题（InfoElement.Title）的位置。</summary>
public enum TitlePlacementType
{
    Top,
    Left
}
