// JeecgBoot 后端替身：JSON 序列化约定（camelCase、时间 "yyyy-MM-dd HH:mm:ss"、数字就是数字、字符串就是字符串）
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JeecgBackend.Infrastructure;

public static class JeecgJson
{
    public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>全站统一的序列化选项（与 Jeecg Jackson 配置对齐：时间字符串、中文不转义）</summary>
    public static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create()
    {
        var o = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        o.Converters.Add(new JeecgDateTimeConverter());
        return o;
    }

    /// <summary>宽松解析客户端传来的时间（yyyy-MM-dd HH:mm:ss / yyyy-MM-dd / ISO）</summary>
    public static bool TryParseDateTime(string? text, out DateTime value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        string[] formats = [DateTimeFormat, "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff"];
        if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out value)) return true;
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out value);
    }

    /// <summary>秒精度的本地当前时间（客户端按秒比较 updateTime）</summary>
    public static DateTime Now()
    {
        var n = DateTime.Now;
        return new DateTime(n.Year, n.Month, n.Day, n.Hour, n.Minute, n.Second, DateTimeKind.Local);
    }
}

/// <summary>DateTime 写成 "yyyy-MM-dd HH:mm:ss"；读时兼容日期字符串与毫秒/秒时间戳</summary>
public sealed class JeecgDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var n))
        {
            // Numbers up to 10^12 are read as Unix seconds and larger ones as milliseconds, so a
            // ten-digit value counts as seconds and a thirteen-digit one as milliseconds. Jackson
            // always reads a numeric java.util.Date as milliseconds.
            return n > 1_000_000_000_000L
                ? DateTimeOffset.FromUnixTimeMilliseconds(n).LocalDateTime
                : DateTimeOffset.FromUnixTimeSeconds(n).LocalDateTime;
        }

        if (reader.TokenType == JsonTokenType.String && JeecgJson.TryParseDateTime(reader.GetString(), out var dt))
        {
            return dt;
        }

        throw new JsonException($"无法解析时间：{(reader.TokenType == JsonTokenType.String ? reader.GetString() : reader.TokenType.ToString())}");
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString(JeecgJson.DateTimeFormat, CultureInfo.InvariantCulture));
}
