/*
 * Shows a print preview of a JSON-described template in a WebView2 control and sends it to a
 * printer. When the window loads, it renders the template through NativePrintRenderService, using
 * the parameter JSON in the text box: either a value the caller supplied or mock data built from
 * the template's elements. After that it fills the printer list from the print service. The mock
 * builder walks elements, table columns, nested cells and {{token}} text placeholders so that
 * every bound field gets a sample value. Printing turns the page currently shown in the WebView
 * into a temporary PDF sized from the template's paper, Base64-encodes it and hands it to the
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HandyControl.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service.Print;

namespace VELVERO.Admin.Views.Print
{
    public partial class PrintPreviewWindow : HandyControl.Controls.Window
    {
        /// <summary>
        /// Raw template definition; an empty value or the literal "{}" is treated everywhere in
        /// this class as a template with no content.
        /// </summary>
        private readonly string _templateJson;
        private readonly PrintTemplate _template;
        private readonly IPrintDotService _printDotService;
        /// <summary>
        /// Printer name preferred when choosing from the loaded list; when null, the saved printer
        /// setting is used instead.
        /// </summary>
        private readonly string? _initialPrinterName;

        /// <summary>
        /// Preview-only overload: with no print service, the printer controls stay disabled and
        /// mock parameters are generated.
        /// </summary>
        public PrintPreviewWindow(PrintTemplate template, string templateJson)
            : this(template, templateJson, null, null)
        {
        }

        /// <summary>
        /// Fills the header texts, using defaults for missing values (210×297 mm), seeds the
        /// parameter box, and defers rendering and printer discovery to the Loaded event.
        /// </summary>
        public PrintPreviewWindow(PrintTemplate template, string templateJson, IPrintDotService? printDotService, string? selectedPrinterName, string? initialParamJson = null)
        {
            InitializeComponent();
            _template = template;
            // Null template JSON is normalised to empty, so later emptiness checks need no null
            // test.
            _templateJson = templateJson ?? string.Empty;
            _printDotService = printDotService;
            _initialPrinterName = selectedPrinterName;

            TbTemplateName.Text = template.TemplateName ?? "（未命名）";
            TbTemplateCode.Text = $"编码：{template.TemplateCode}  " +
                                  $"尺寸：{template.PaperWidthMm ?? 210}×{template.PaperHeightMm ?? 297} mm  " +
                                  $"方向：{template.PaperOrientation ?? "纵向"}";

            // A supplied parameter JSON takes priority; otherwise sample data is derived from the
            // template so that the preview shows every bound field.
            TbParamJson.Text = !string.IsNullOrWhiteSpace(initialParamJson)
                ? initialParamJson
                : BuildMockParamJson(_templateJson);

            // Without a service the window is preview-only; Print_Click and LoadPrintersAsync also
            // return early in this case.
            if (_printDotService == null)
            {
                BtnPrint.IsEnabled = false;
                BtnRefreshPrinters.IsEnabled = false;
                PrinterCombo.IsEnabled = false;
            }

            // Preview rendering runs first; when a service exists, the printer status set
            // afterwards replaces whatever status the preview left.
            Loaded += async (_, _) =>
            {
                await LoadPreviewAsync();
                await LoadPrintersAsync(verbose: false);
            };
        }

        /// <summary>
        /// Initialises the WebView core, then shows either a placeholder page for an empty template
        /// or the rendered template; any exception, including one from core initialisation, only
        /// reaches the status line.
        /// </summary>
        private async Task LoadPreviewAsync()
        {
            try
            {
                SetStatus("加载中…");
                // NavigateToString needs an initialised CoreWebView2, so this await must come
                // before any navigation.
                await WebView.EnsureCoreWebView2Async();

                if (string.IsNullOrWhiteSpace(_templateJson) || _templateJson == "{}")
                {
                    WebView.NavigateToString(BuildEmptyHtml());
                    SetStatus("尚未设计模板内容");
                    return;
                }

                await RenderCurrentParamJsonAsync();
            }
            catch (Exception ex)
            {
                SetStatus("预览失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Static placeholder page with the same dark background as the error page, shown when the
        /// template has no content.
        /// </summary>
        private static string BuildEmptyHtml()
        {
            return @"<!DOCTYPE html>
<html><head><meta charset=""utf-8""/>
<style>
  body { margin:0; background:#525659; display:flex;
         align-items:center; justify-content:center; height:100vh;
         font-family:""Microsoft YaHei"",Arial,sans-serif; }
  .card { background:#fff; border-radius:8px; padding:48px 64px;
          text-align:center; box-shadow:0 6px 24px rgba(0,0,0,.4); }
  .icon { font-size:48px; color:#ccc; margin-bottom:16px; }
  .tip  { font-size:15px; color:#888; }
</style></head>
<body>
  <div class=""card"">
    <div class=""icon"">📄</div>
    <div class=""tip"">该模板尚未设计内容</div>
  </div>
</body></html>";
        }

        /// <summary>
        /// Parses the text box as the data object and renders it. Blank input renders with an empty
        /// object. A JSON value that is not an object shows an error page. Parse or render
        /// exceptions put the message both in the page and in the status line.
        /// </summary>
        private async Task RenderCurrentParamJsonAsync()
        {
            try
            {
                SetStatus("渲染中…");
                var paramJson = TbParamJson.Text?.Trim();

                JsonObject dataObj;
                if (string.IsNullOrWhiteSpace(paramJson))
                {
                    dataObj = new JsonObject();
                }
                else
                {
                    // Malformed text makes Parse throw, and the catch below turns that into an
                    // error page; the literal null parses to a null node and fails the object test
                    // below.
                    var node = JsonNode.Parse(paramJson);
                    if (node is not JsonObject obj)
                    {
                        WebView.NavigateToString(BuildErrorHtml("参数JSON必须是对象（JSON Object）"));
                        SetStatus("参数JSON格式错误");
                        return;
                    }

                    dataObj = obj;
                }

                var html = NativePrintRenderService.RenderToHtml(_templateJson, dataObj);
                WebView.NavigateToString(html);
                // An empty status clears any earlier message after a successful render.
                SetStatus(string.Empty);
            }
            catch (Exception ex)
            {
                WebView.NavigateToString(BuildErrorHtml(ex.Message));
                SetStatus("渲染失败：" + ex.Message);
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Builds indented sample parameter JSON. Table elements get eight generated rows under
        /// their source key. Bound elements and cells get values that depend on their type. Every
        /// other collected field gets a "&lt;field&gt;_示例值" string. Output is random and differs
        /// per call, and any failure yields "{}".
        /// </summary>
        private static string BuildMockParamJson(string templateJson)
        {
            if (string.IsNullOrWhiteSpace(templateJson) || templateJson == "{}")
            {
                return "{}";
            }

            try
            {
                var root = JsonNode.Parse(templateJson);
                var mockData = new JsonObject();
                // A template without an elements array produces no entries, so the result
                // serialises to "{}".
                var elements = root?["elements"]?.AsArray() ?? new JsonArray();
                // Case-insensitive, so fields that differ only in case are collected once, keeping
                // the first spelling seen.
                var bindFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // One generator per call, shared by all helper methods.
                var rng = new Random();
                foreach (var element in elements.OfType<JsonObject>())
                {
                    var type = (element["type"]?.ToString() ?? string.Empty).Trim();
                    // Both table kinds share one row generator. A table without a source writes to
                    // "mainTable", and a later table with the same source key keeps the first
                    // table's rows.
                    if (type is "table" or "detailTable")
                    {
                        var arrayKey = (element["source"]?.ToString() ?? "mainTable").Trim();
                        if (!mockData.ContainsKey(arrayKey))
                        {
                            var columns = element["columns"]?.AsArray() ?? new JsonArray();
                            var colList = columns.OfType<JsonObject>().ToList();

                            var mergeKeys = element["mergeColumnKeys"]?.AsArray() ?? new JsonArray();
                            var mergeKeyList = mergeKeys.Select(n => n?.ToString() ?? string.Empty)
                                .Where(s => !string.IsNullOrEmpty(s))
                                .ToList();
                            // Grouping is strict unless the property is the string "false" in any
                            // letter case; a missing value counts as true.
                            var strictGrouping = !string.Equals(element["strictGrouping"]?.ToString() ?? "true", "false", StringComparison.OrdinalIgnoreCase);

                            // Maps each merge column key to its column's bound field (bindField,
                            // else field), dropping unknown keys and blanks. List order defines
                            // the grouping hierarchy, with the first entry outermost.
                            var mergeFields = mergeKeyList
                                .Select(k => colList.FirstOrDefault(c => string.Equals(c["key"]?.ToString() ?? string.Empty, k, StringComparison.Ordinal)))
                                .Where(c => c != null)
                                .Select(c => (c!["bindField"]?.ToString() ?? c["field"]?.ToString() ?? string.Empty).Trim())
                                .Where(s => !string.IsNullOrEmpty(s))
                                .ToList();

                            var rows = new JsonArray();
                            JsonObject? prevRow = null;
                            // Eight rows are generated; prevRow lets merge columns repeat the
                            // previous row's value and so form mergeable runs.
                            for (var i = 0; i < 8; i++)
                            {
                                var row = new JsonObject();
                                foreach (var col in colList)
                                {
                                    var fieldName = (col["bindField"]?.ToString() ?? col["field"]?.ToString() ?? string.Empty).Trim();
                                    if (string.IsNullOrWhiteSpace(fieldName))
                                    {
                                        continue;
                                    }

                                    var cType = (col["contentType"]?.ToString() ?? "text").Trim().ToLowerInvariant();
                                    bindFields.Add(fieldName);

                                    // mergeIndex is the field's level in the hierarchy; the parent
                                    // fields are the entries before it.
                                    var mergeIndex = mergeFields.IndexOf(fieldName);
                                    var isMergeField = mergeIndex >= 0;
                                    if (isMergeField)
                                    {
                                        // Under strict grouping, a child may continue its run only
                                        // if every parent equals the previous row's value; e.g.
                                        // with merge fields [region, shop], shop may repeat only
                                        // when region repeated. A parent column listed later in
                                        // colList is still unset here, so the check fails unless
                                        // the previous row lacked it too.
                                        var isValidContinue = !strictGrouping
                                            || (mergeIndex == 0)
                                            || (prevRow != null && mergeFields.Take(mergeIndex).All(parent => (prevRow[parent]?.ToString() ?? string.Empty) == (row[parent]?.ToString() ?? string.Empty)));
                                        // Repeats with probability one half, never on the first
                                        // row; otherwise it picks one of four group labels (1–4),
                                        // so runs can also arise by chance.
                                        var sameAsPrev = i > 0 && prevRow != null && isValidContinue && rng.NextDouble() < 0.5;
                                        row[fieldName] = sameAsPrev
                                            ? (prevRow![fieldName] != null
                                                ? (JsonNode?)JsonNode.Parse(prevRow[fieldName]!.ToJsonString())!
                                                : $"{fieldName}_合并组1")
                                            : $"{fieldName}_合并组{rng.Next(1, 5)}";
                                        // Merge fields skip the content-type switch, so they are
                                        // always strings.
                                        continue;
                                    }

                                    // Numeric types scale with the row: row 3 gives 3 × 123.45 =
                                    // 370.35 for number and 3 × 24,567.89 = 73,703.67 for amount;
                                    // unknown types fall back to text.
                                    row[fieldName] = cType switch
                                    {
                                        "number" => (i + 1) * 123.45,
                                        "amount" => (i + 1) * 24_567.89,
                                        "qrcode" => BuildQrcodeMockValue(fieldName, rng),
                                        "barcode" => BuildBarcodeMockValue(fieldName, rng),
                                        "image" => "https://picsum.photos/seed/" + Uri.EscapeDataString(fieldName + "_" + (i + 1)) + "/260/120",
                                        _ => $"{fieldName}_示例值_{i + 1}"
                                    };
                                }

                                rows.Add(row);
                                prevRow = row;
                            }

                            mockData[arrayKey] = rows;
                        }
                    }

                    // Runs for every element, tables included, so an element's own bindField is
                    // collected even when its type has no typed mock.
                    var bind = (element["bindField"]?.ToString() ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(bind))
                    {
                        bindFields.Add(bind);
                    }

                    // Only barcode, qrcode, image and date elements get a typed value here; other
                    // bound fields get the default string in the final loop.
                    if (!string.IsNullOrWhiteSpace(bind) && !mockData.ContainsKey(bind))
                    {
                        switch (type)
                        {
                            case "barcode":
                                mockData[bind] = BuildBarcodeMockValue(bind, rng);
                                break;
                            case "qrcode":
                                mockData[bind] = BuildQrcodeMockValue(bind, rng);
                                break;
                            case "image":
                                mockData[bind] = "https://picsum.photos/seed/" + Uri.EscapeDataString(bind) + "/260/120";
                                break;
                            case "date":
                                mockData[bind] = "2026-01-01";
                                break;
                        }
                    }

                    // Nested cell definitions are searched recursively for bindFields, which also
                    // adds typed values for barcode, qrcode and image cells.
                    CollectCellsMock(element["cells"], mockData, bindFields, rng);

                    var text = element["text"]?.ToString() ?? string.Empty;
                    // Collects names inside {{ }}, allowing surrounding spaces and dotted paths;
                    // e.g. "Total: {{ order.total }}" adds "order.total" as one flat key, not a
                    // nested object.
                    foreach (Match match in Regex.Matches(text, @"\{\{\s*([\w\.]+)\s*\}\}"))
                    {
                        var token = match.Groups[1].Value.Trim();
                        if (!string.IsNullOrWhiteSpace(token))
                        {
                            bindFields.Add(token);
                        }
                    }
                }

                // Sorted, so the default entries are appended after the typed ones in a stable
                // alphabetical order.
                foreach (var fieldName in bindFields.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    // Page number tokens never get a mock entry.
                    if (fieldName.Equals("pageNo", StringComparison.OrdinalIgnoreCase) ||
                        fieldName.Equals("totalPages", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!mockData.ContainsKey(fieldName))
                    {
                        mockData[fieldName] = fieldName + "_示例值";
                    }
                }

                return mockData.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                return "{}";
            }
        }

        /// <summary>
        /// Returns "BAR" followed by a random 12-digit number and up to six ASCII letters or digits
        /// of the field, upper-cased. For example, "sku_no" ends in "SKUNO". A field with no such
        /// characters uses "BARCOD".
        /// </summary>
        private static string BuildBarcodeMockValue(string field, Random rng)
        {
            var digits = rng.NextInt64(100_000_000_000, 999_999_999_999).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var code = new string((field ?? string.Empty)
                .Where(c => (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9'))
                .Take(6)
                .ToArray())
                .ToUpperInvariant();
            if (code.Length == 0)
            {
                code = "BARCOD";
            }

            return "BAR" + digits + code;
        }

        /// <summary>
        /// Returns "QR_", the field's ASCII letters, digits and underscores, and a random number
        /// from 100000 to 999998 (upper bound exclusive); e.g. "lot-id" gives "QR_lotid_" plus the
        /// digits.
        /// </summary>
        private static string BuildQrcodeMockValue(string field, Random rng)
        {
            var sanitized = new string((field ?? string.Empty)
                .Where(c => (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c == '_')
                .ToArray());
            if (sanitized.Length == 0)
            {
                sanitized = "QR";
            }

            return $"QR_{sanitized}_{rng.Next(100000, 999999)}";
        }

        /// <summary>
        /// Walks any JSON tree depth-first. Each object records its bindField and, if its
        /// contentType is barcode, qrcode or image and the key is still unset, adds a typed mock.
        /// All property values and array items are then visited, so the first cell seen for a field
        /// wins.
        /// </summary>
        private static void CollectCellsMock(JsonNode? node, JsonObject mockData, ISet<string> fields, Random rng)
        {
            if (node == null)
            {
                return;
            }

            if (node is JsonObject cell)
            {
                var bindField = (cell["bindField"]?.ToString() ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(bindField))
                {
                    fields.Add(bindField);
                    if (!mockData.ContainsKey(bindField))
                    {
                        var cType = (cell["contentType"]?.ToString() ?? "text").Trim().ToLowerInvariant();
                        switch (cType)
                        {
                            case "barcode":
                                mockData[bindField] = BuildBarcodeMockValue(bindField, rng);
                                break;
                            case "qrcode":
                                mockData[bindField] = BuildQrcodeMockValue(bindField, rng);
                                break;
                            case "image":
                                mockData[bindField] = "https://picsum.photos/seed/" + Uri.EscapeDataString(bindField) + "/260/120";
                                break;
                        }
                    }
                }

                foreach (var child in cell)
                {
                    CollectCellsMock(child.Value, mockData, fields, rng);
                }

                return;
            }

            if (node is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    CollectCellsMock(item, mockData, fields, rng);
                }
            }
        }

        /// <summary>
        /// Recursively collects every non-blank bindField anywhere in the tree, without producing
        /// mock values.
        /// </summary>
        private static void CollectBindFields(JsonNode? node, ISet<string> fields)
        {
            if (node == null)
            {
                return;
            }

            if (node is JsonObject obj)
            {
                if (obj.TryGetPropertyValue("bindField", out var bindNode))
                {
                    var bind = bindNode?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(bind))
                    {
                        fields.Add(bind);
                    }
                }

                foreach (var pair in obj)
                {
                    CollectBindFields(pair.Value, fields);
                }

                return;
            }

            if (node is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    CollectBindFields(item, fields);
                }
            }
        }

        /// <summary>
        /// Wraps the message in an error card. Escaping &amp;, &lt; and &gt; keeps the text from
        /// being read as markup, and &amp; is replaced first so the entities added afterwards are
        /// not escaped again.
        /// </summary>
        private static string BuildErrorHtml(string message)
        {
            var esc = message
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
            return "<html><head><meta charset=\"utf-8\"/><style>" +
                   "body{margin:0;background:#525659;display:flex;align-items:center;justify-content:center;height:100vh;font-family:'Microsoft YaHei',Arial,sans-serif;}" +
                   ".card{background:#fff;border-radius:8px;padding:32px 48px;text-align:center;box-shadow:0 6px 24px rgba(0,0,0,.4);max-width:560px;}" +
                   "</style></head><body>" +
                   "<div class=\"card\"><div style=\"font-size:40px;margin-bottom:12px\">⚠️</div>" +
                   "<div style=\"font-size:13px;color:#e74c3c;word-break:break-all;\">渲染失败：" + esc + "</div></div></body></html>";
        }

        // ── 事件处理 ──────────────────────────────────────────────────────

        private async void RenderByParamJson_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Renders whatever the text box holds, including hand edits.
            await RenderCurrentParamJsonAsync();
        }

        private async void GenerateMockJson_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Replaces any edits in the box; because the values are random, each click produces
            // different sample data.
            TbParamJson.Text = BuildMockParamJson(_templateJson);
            await RenderCurrentParamJsonAsync();
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shows only the first non-empty line in the status bar and puts the full message in the
        /// tooltip when it is longer, so multi-line exception messages stay reachable.
        /// </summary>
        private void SetStatus(string message)
        {
            var full = (message ?? string.Empty).Trim();
            var firstLine = full.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            TbStatus.Text = firstLine;
            // The tooltip is cleared for single-line messages so that an old one does not linger.
            TbStatus.ToolTip = full.Contains('\n') || full.Length > firstLine.Length ? full : null;
        }

        /// <summary>
        /// Loads printers and selects the preferred name, else the default printer, else the first.
        /// On failure the list is cleared and the error is shown. verbose only adds a refreshing
        /// status beforehand.
        /// </summary>
        private async Task LoadPrintersAsync(bool verbose)
        {
            if (_printDotService == null)
            {
                return;
            }

            try
            {
                if (verbose)
                {
                    SetStatus("刷新打印机中...");
                }

                var printers = await _printDotService.GetPrintersAsync();
                PrinterCombo.ItemsSource = printers;

                // The constructor argument takes priority over the saved setting.
                var preferName = _initialPrinterName ?? PrintDotSettings.Load().SelectedPrinter;
                var match = printers.FirstOrDefault(p => p.Name == preferName)
                    ?? printers.FirstOrDefault(p => p.IsDefault)
                    ?? printers.FirstOrDefault();
                // With no printers the match is null and nothing is selected, which Print_Click
                // rejects.
                PrinterCombo.SelectedItem = match;

                SetStatus(printers.Count > 0 ? $"已发现 {printers.Count} 台打印机" : "未检测到打印机");
            }
            catch (Exception ex)
            {
                PrinterCombo.ItemsSource = null;
                SetStatus("PrintDot 未连接：" + ex.Message);
            }
        }

        private async void RefreshPrinters_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await LoadPrintersAsync(verbose: true);
        }

        private async void Print_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Service, template content and a named printer selection are all checked before any
            // work, each failure raising a warning toast.
            if (_printDotService == null)
            {
                HandyControl.Controls.Growl.Warning("PrintDot 服务不可用", "");
                return;
            }
            if (string.IsNullOrWhiteSpace(_templateJson) || _templateJson == "{}")
            {
                HandyControl.Controls.Growl.Warning("当前模板没有可打印内容", "");
                return;
            }
            if (!(PrinterCombo.SelectedItem is PrintDotPrinter selected) || string.IsNullOrWhiteSpace(selected.Name))
            {
                HandyControl.Controls.Growl.Warning("请先选择打印机", "");
                return;
            }

            // Disabled for the whole job and re-enabled in finally, so a second click cannot start
            // a parallel job.
            BtnPrint.IsEnabled = false;
            // A GUID in the name keeps the temporary files of concurrent or repeated jobs apart.
            var pdfPath = Path.Combine(Path.GetTempPath(), $"qhmes_print_{Guid.NewGuid():N}.pdf");
            try
            {
                SetStatus("正在生成 PDF...");
                // Prints the page currently shown, so edits in the parameter box that were not
                // rendered are not included.
                await WebView.EnsureCoreWebView2Async();

                // Same 210×297 mm defaults as the header text.
                var pageW = _template.PaperWidthMm ?? 210;
                var pageH = _template.PaperHeightMm ?? 297;

                var settings = WebView.CoreWebView2.Environment.CreatePrintSettings();
                // Print settings take inches: 210 mm / 25.4 ≈ 8.27 in and 297 mm / 25.4 ≈ 11.69
                // in. Margins, header and footer are removed so the template controls the whole
                // page.
                settings.PageWidth = pageW / 25.4;          // mm → 英寸
                settings.PageHeight = pageH / 25.4;
                settings.MarginTop = 0;
                settings.MarginBottom = 0;
                settings.MarginLeft = 0;
                settings.MarginRight = 0;
                settings.ShouldPrintBackgrounds = true;
                settings.ShouldPrintHeaderAndFooter = false;
                // Only the exact value "横向" selects landscape; anything else, including null,
                // prints portrait.
                settings.Orientation = string.Equals(_template.PaperOrientation, "横向", StringComparison.Ordinal)
                    ? CoreWebView2PrintOrientation.Landscape
                    : CoreWebView2PrintOrientation.Portrait;

                // A false result or a missing file is treated as failure and reported through the
                // catch below.
                var ok = await WebView.CoreWebView2.PrintToPdfAsync(pdfPath, settings);
                if (!ok || !File.Exists(pdfPath))
                {
                    throw new InvalidOperationException("生成 PDF 失败，请确认预览已加载完成");
                }

                var pdfBytes = await File.ReadAllBytesAsync(pdfPath);
                // The whole PDF goes to the service as one Base64 string, printed as a single
                // copy.
                var pdfBase64 = Convert.ToBase64String(pdfBytes);

                SetStatus("正在通过 PrintDot 发送到「" + selected.Name + "」...");
                // The job name falls back to a fixed label when the template has no name.
                var jobName = string.IsNullOrWhiteSpace(_template.TemplateName) ? "GALVEBEX-MES" : _template.TemplateName;
                await _printDotService.PrintAsync(selected.Name, pdfBase64, jobName, 1);
                SetStatus("打印任务已发送");
                HandyControl.Controls.Growl.Success("打印任务已发送至 PrintDot", "");
            }
            catch (Exception ex)
            {
                SetStatus("打印失败：" + ex.Message);
                HandyControl.Controls.Growl.Error("打印失败：" + ex.Message, "");
            }
            finally
            {
                // The temporary PDF is removed whether printing succeeded or not; delete errors
                // are swallowed so they cannot hide the outcome or keep the button disabled.
                try { if (File.Exists(pdfPath)) File.Delete(pdfPath); } catch { }
                BtnPrint.IsEnabled = true;
            }
        }
    }
}
