/*
 * Displays one PrintBizTemplateBind record. The constructor copies its fields into text boxes,
 * showing empty text or a dash where a value is null, and the close handler only closes the
 * window.
 */
using System.Text.Json;
using System.Windows;
using VELVERO.Admin.Core.Entity;

namespace VELVERO.Admin.Views.Print;

public partial class PrintBizTemplateBindDetailWindow : Window
{
    public PrintBizTemplateBindDetailWindow(PrintBizTemplateBind model)
    {
        InitializeComponent();
        TxtId.Text = model.Id ?? "";
        TxtBizCode.Text = model.BizCode ?? "";
        TxtBizName.Text = model.BizName ?? "";
        TxtTemplateId.Text = model.TemplateId ?? "";
        TxtTemplateCode.Text = model.TemplateCode ?? "";
        TxtRemark.Text = model.Remark ?? "";
        var raw = model.FieldMappingJson ?? "";
        // Blank or whitespace-only mapping text shows as an empty JSON array instead.
        if (!string.IsNullOrWhiteSpace(raw))
        {
            try
            {
                // Parsing and reserializing re-indents valid JSON, so a compact one-line array
                // displays with one element per line.
                using var doc = JsonDocument.Parse(raw);
                TxtMappingJson.Text = JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                // Any parse failure falls back to the stored text unchanged, so malformed mappings
                // still appear.
                TxtMappingJson.Text = raw;
            }
        }
        else
            TxtMappingJson.Text = "[]";
        // A missing timestamp shows as a dash. A present one uses a 24-hour format, so 9:05 pm
        // shows as 21:05:00.
        var createTime = model.CreateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-";
        var updateTime = model.UpdateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-";
        TxtMeta.Text = $"创建：{createTime}    更新：{updateTime}    创建人：{model.CreateBy ?? "-"}    更新人：{model.UpdateBy ?? "-"}";
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
