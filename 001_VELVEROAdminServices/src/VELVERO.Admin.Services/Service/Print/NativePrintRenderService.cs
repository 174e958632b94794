/*
 * Turns a print template JSON plus a data object into one self-contained HTML page whose size and
 * element positions come from millimetre values in the template. RenderToHtml writes the page CSS,
 * then sends each element down one of three paths: fixed cells, a data-bound table, or a single
 * value formatted by Content. ValueOf and Lookup resolve every placeholder and bound field against
 * the data, and Mm turns numbers into invariant-culture strings with a fallback.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VELVERO.Admin.Services.Service.Print;

/// <summary>
/// 原生打印模板渲染：模板 JSON + 数据 → HTML（WebView2 预览并打印成 PDF）。
/// 模板：{"page":{"width":毫米,"height":毫米},"elements":[…]}；元素按 x/y/width/height（毫米）绝对定位，
/// 内容为 text（其中 {{字段}} 换成数据值）或 bindField 的值；type 为 text|date|barcode|qrcode|image|table|detailTable；
/// 表格按 columns（key/title/bindField|field/contentType）渲染 data[source ?? "mainTable"] 的各行，
/// mergeColumnKeys 中的列把相邻相同值合并（strictGrouping 时还须前面的合并列也相同）；cells 为按行排列的固定单元格。
/// </summary>
public static class NativePrintRenderService
{
    /// <summary>
    /// Matches {{name}} or {{a.b}} with optional spaces inside the braces. Group 1 is the dotted
    /// path handed to Lookup.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{\{\s*([\w\.]+)\s*\}\}", RegexOptions.Compiled);

    public static string RenderToHtml(string templateJson, JsonObject data)
    {
        // A template that parses to null or to a non-object becomes an empty object. It still
        // renders a blank 210×297 mm page through the fallbacks below.
        var root = JsonNode.Parse(templateJson) as JsonObject ?? new JsonObject();
        var width = Mm(root["page"]?["width"], 210);
        var height = Mm(root["page"]?["height"], 297);

        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><style>")
            .Append($"@page{{size:{width}mm {height}mm;margin:0}}")
            .Append("body{margin:0;font-family:'Microsoft YaHei',Arial,sans-serif;font-size:10pt}")
            .Append($".page{{position:relative;width:{width}mm;height:{height}mm;overflow:hidden;background:#fff}}")
            .Append(".el{position:absolute;box-sizing:border-box;overflow:hidden;white-space:pre-wrap}")
            .Append(".el.barcode,.el.qrcode{border:1px solid #000;display:flex;align-items:center;justify-content:center}.code{font-family:Consolas,monospace}")
            .Append("table{border-collapse:collapse;width:100%}td,th{border:1px solid #000;padding:0.5mm 1mm}img{max-width:100%;max-height:100%}")
            .Append("</style></head><body><div class=\"page\">");

        // Entries that are not JSON objects are skipped. Array order is HTML order, so a later
        // absolutely positioned element paints over an earlier one where they overlap.
        foreach (var element in (root["elements"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            // The type doubles as a CSS class, which is how barcode and qrcode elements pick up
            // the bordered, centred style from the head.
            var type = (element["type"]?.ToString() ?? "text").Trim();
            // x and y are always written, as 0 when missing or unparsable. width, height and
            // fontSize are written only when the key exists. Example: {x:10, y:5, fontSize:12}
            // gives left:10mm;top:5mm;font-size:12pt;.
            var style = $"left:{Mm(element["x"], 0)}mm;top:{Mm(element["y"], 0)}mm;" +
                        (element["width"] != null ? $"width:{Mm(element["width"], 0)}mm;" : string.Empty) +
                        (element["height"] != null ? $"height:{Mm(element["height"], 0)}mm;" : string.Empty) +
                        (element["fontSize"] != null ? $"font-size:{Mm(element["fontSize"], 10)}pt;" : string.Empty);
            html.Append($"<div class=\"el {WebUtility.HtmlEncode(type)}\" style=\"{style}\">");
            // A cells array wins over the type, so an element with cells renders as fixed cells
            // even when its type is table.
            if (element["cells"] is JsonArray cells)
                AppendCells(html, cells, data);
            else if (type is "table" or "detailTable")
                AppendTable(html, element, data);
            else
                html.Append(Content(type, ValueOf(element, data)));
            html.Append("</div>");
        }

        return html.Append("</div></body></html>").ToString();
    }

    /// <summary>元素或单元格的值：有 text 时替换其中的 {{字段}}，否则取 bindField 的值</summary>
    private static string ValueOf(JsonObject element, JsonObject data)
    {
        // Non-empty text takes priority over bindField, and an unknown placeholder path becomes
        // empty. Example: text "No. {{order.no}}" with data {order:{no:"A1"}} gives "No. A1".
        var text = element["text"]?.ToString();
        if (!string.IsNullOrEmpty(text))
            return Placeholder.Replace(text, m => Lookup(data, m.Groups[1].Value));
        // A present but empty bindField hides field, because ?? only skips nulls. A blank name
        // returns an empty string without a lookup.
        var bind = (element["bindField"]?.ToString() ?? element["field"]?.ToString() ?? string.Empty).Trim();
        return bind.Length == 0 ? string.Empty : Lookup(data, bind);
    }

    /// <summary>
    /// Every type other than image, barcode and qrcode, including date, is written as encoded text.
    /// barcode and qrcode emit the value as text plus data-type and data-value attributes. An empty
    /// image value emits nothing.
    /// </summary>
    private static string Content(string contentType, string value) => contentType switch
    {
        "image" => value.Length == 0 ? string.Empty : $"<img src=\"{WebUtility.HtmlEncode(value)}\"/>",
        "barcode" or "qrcode" => $"<span class=\"code\" data-type=\"{contentType}\" data-value=\"{WebUtility.HtmlEncode(value)}\">{WebUtility.HtmlEncode(value)}</span>",
        _ => WebUtility.HtmlEncode(value)
    };

    private static void AppendTable(StringBuilder html, JsonObject element, JsonObject data)
    {
        var columns = (element["columns"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        // Rows come from the data property named by source, defaulting to mainTable. A missing or
        // non-array property yields headers only. Each row object becomes the data for ValueOf, so
        // column placeholders resolve against the row, not the whole data.
        var rows = (data[(element["source"]?.ToString() ?? "mainTable").Trim()] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var mergeKeys = (element["mergeColumnKeys"] as JsonArray ?? new JsonArray()).Select(k => k?.ToString() ?? string.Empty).ToList();
        // Strict grouping is on unless strictGrouping reads "false" in any letter case. A missing
        // value counts as true.
        var strict = !string.Equals(element["strictGrouping"]?.ToString() ?? "true", "false", StringComparison.OrdinalIgnoreCase);
        // Indices follow the order of mergeColumnKeys, and keys with no matching column are
        // dropped. In strict mode this order, not the column order, decides which merge columns
        // count as earlier.
        var mergeColumns = mergeKeys.Select(k => columns.FindIndex(c => c["key"]?.ToString() == k)).Where(i => i >= 0).ToList();

        // 合并列的分组键：严格分组时包含前面各合并列的值，值相同的相邻行合并为一格
        string GroupKey(int row, int column)
        {
            // In strict mode the key holds this column's value and the values of every earlier
            // merge column. Example: merge keys [area, shelf] and rows (A,1),(A,1),(B,1): shelf
            // merges rows 0–1 only, because row 2's key carries B. Without strict mode all three
            // shelf cells merge.
            var keyColumns = strict ? mergeColumns.Take(mergeColumns.IndexOf(column) + 1) : new[] { column };
            return string.Join("\u001f", keyColumns.Select(c => ValueOf(columns[c], rows[row])));
        }

        html.Append("<table><thead><tr>");
        foreach (var column in columns)
            html.Append($"<th>{WebUtility.HtmlEncode(column["title"]?.ToString() ?? column["key"]?.ToString() ?? string.Empty)}</th>");
        html.Append("</tr></thead><tbody>");
        for (var r = 0; r < rows.Count; r++)
        {
            html.Append("<tr>");
            for (var c = 0; c < columns.Count; c++)
            {
                var span = 1;
                if (mergeColumns.Contains(c))
                {
                    // A row that continues the group of the row above emits no cell here, since
                    // the group's first row already spans it. Example: merge values A,A,A,B give
                    // rowspan 3 on row 0, nothing on rows 1–2 and a plain cell on row 3.
                    if (r > 0 && GroupKey(r, c) == GroupKey(r - 1, c)) continue;
                    while (r + span < rows.Count && GroupKey(r + span, c) == GroupKey(r, c)) span++;
                }

                // Column contentType is trimmed and lowercased before matching, while the element
                // type above is only trimmed.
                var contentType = (columns[c]["contentType"]?.ToString() ?? "text").Trim().ToLowerInvariant();
                html.Append(span > 1 ? $"<td rowspan=\"{span}\">" : "<td>")
                    .Append(Content(contentType, ValueOf(columns[c], rows[r])))
                    .Append("</td>");
            }

            html.Append("</tr>");
        }

        html.Append("</tbody></table>");
    }

    /// <summary>固定单元格：cells 为行的数组，每行是单元格数组（单元格可带 colspan/rowspan）</summary>
    private static void AppendCells(StringBuilder html, JsonArray cells, JsonObject data)
    {
        html.Append("<table>");
        foreach (var row in cells)
        {
            html.Append("<tr>");
            // A row that is a single object is treated as a one-cell row. It is cloned because a
            // JsonNode that already has a parent cannot be added to a second array.
            foreach (var cell in (row as JsonArray ?? new JsonArray { row?.DeepClone() }).OfType<JsonObject>())
            {
                var contentType = (cell["contentType"]?.ToString() ?? "text").Trim().ToLowerInvariant();
                // colspan and rowspan are copied from the cell as they are. Cell values resolve
                // against the whole data, not a table row.
                html.Append("<td")
                    .Append(cell["colspan"] != null ? $" colspan=\"{cell["colspan"]}\"" : string.Empty)
                    .Append(cell["rowspan"] != null ? $" rowspan=\"{cell["rowspan"]}\"" : string.Empty)
                    .Append('>')
                    .Append(Content(contentType, ValueOf(cell, data)))
                    .Append("</td>");
            }

            html.Append("</tr>");
        }

        html.Append("</table>");
    }

    /// <summary>按 a.b 路径取数据值；页码 pageNo/totalPages 在单页渲染中为 1</summary>
    private static string Lookup(JsonObject data, string path)
    {
        JsonNode? node = data;
        // Each dot step needs an object holding that property. A missing step, a non-object in the
        // middle, or a JSON null value all end as null.
        foreach (var part in path.Split('.'))
            node = node is JsonObject obj && obj.TryGetPropertyValue(part, out var child) ? child : null;
        // Scalars come out as their text. Objects and arrays come out as JSON text.
        if (node != null)
            return node is JsonValue ? node.ToString() : node.ToJsonString();
        // pageNo and totalPages fall back to 1 only when the data does not supply them.
        return path is "pageNo" or "totalPages" ? "1" : string.Empty;
    }

    /// <summary>
    /// Parses with the invariant culture, so the machine's decimal separator cannot change the CSS.
    /// Example: "12.5" gives "12.5", and "abc" with fallback 210 gives "210".
    /// </summary>
    private static string Mm(JsonNode? node, double fallback)
        => (double.TryParse(node?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback)
            .ToString(CultureInfo.InvariantCulture);
}
