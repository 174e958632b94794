/*
 * Reads and writes the JeecgIntegration section of appsettings.json in the application's
 * Configuration folder, and maps it to and from a flat settings model. Load splits the stored
 * BaseUrl into scheme, host, port and path. It keeps the model defaults when the file or section
 * is missing. Save rebuilds BaseUrl from those parts, derives a WebSocket URL when none is given,
 * and rewrites the whole file indented. Both directions pass WebSocket paths through one
 * normalizer, so a leading slash and a default path are present.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace VELVERO.Admin.Helper
{
    public static class ServerSettingsStore
    {
        private const string DefaultWebSocketPath = "/websocket/scada-sync";

        public static string GetConfigPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration", "appsettings.json");
        }

        public static ServerSettingsModel Load()
        {
            var result = new ServerSettingsModel();
            string path = GetConfigPath();
            if (!File.Exists(path))
            {
                return result;
            }

            JObject root = JObject.Parse(File.ReadAllText(path));
            // If the section is missing or is not an object, the defaults of ServerSettingsModel
            // are returned unchanged.
            if (root["JeecgIntegration"] is not JObject jeecg)
            {
                return result;
            }

            string baseUrl = jeecg.Value<string>("BaseUrl") ?? string.Empty;
            // An empty or unparsable BaseUrl leaves scheme, host, port and path at their defaults.
            // Uri.Port supplies the scheme's default port when none is written, e.g. 443 for
            // https.
            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? uri))
            {
                result.BaseScheme = uri.Scheme;
                result.Ip = uri.Host;
                result.Port = uri.Port;
                // AbsolutePath is "/" for a URL without a path, and trimming turns that into an
                // empty string.
                result.BasePath = string.IsNullOrWhiteSpace(uri.AbsolutePath)
                    ? string.Empty
                    : uri.AbsolutePath.TrimEnd('/');
            }

            result.WebSocketUrl = jeecg.Value<string>("WebSocketUrl") ?? string.Empty;
            result.WebSocketPath = NormalizeWebSocketPath(jeecg.Value<string>("WebSocketPath"));
            result.DisconnectConnection = jeecg.Value<bool?>("DisconnectConnection") ?? false;
            return result;
        }

        public static void Save(ServerSettingsModel model)
        {
            string path = GetConfigPath();
            // Unlike Load, Save needs an existing file and throws rather than creating one. Other
            // keys in the file survive, since only four keys of the section are overwritten.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("未找到配置文件 appsettings.json", path);
            }

            JObject root = JObject.Parse(File.ReadAllText(path));
            if (root["JeecgIntegration"] is not JObject jeecg)
            {
                jeecg = new JObject();
                root["JeecgIntegration"] = jeecg;
            }

            string normalizedPath = string.IsNullOrWhiteSpace(model.BasePath)
                ? string.Empty
                : model.BasePath.TrimEnd('/');

            if (!string.IsNullOrWhiteSpace(normalizedPath) && !normalizedPath.StartsWith('/'))
            {
                normalizedPath = "/" + normalizedPath;
            }

            string baseUrl = $"{model.BaseScheme}://{model.Ip}:{model.Port}{normalizedPath}";
            string normalizedWebSocketPath = NormalizeWebSocketPath(model.WebSocketPath);
            string webSocketUrl = string.IsNullOrWhiteSpace(model.WebSocketUrl)
                ? BuildDefaultWebSocketUrl(model.BaseScheme, model.Ip, model.Port, normalizedPath, normalizedWebSocketPath)
                : model.WebSocketUrl.Trim();

            jeecg["BaseUrl"] = baseUrl;
            jeecg["WebSocketUrl"] = webSocketUrl;
            jeecg["WebSocketPath"] = normalizedWebSocketPath;
            jeecg["DisconnectConnection"] = model.DisconnectConnection;

            File.WriteAllText(path, root.ToString(Formatting.Indented));
        }

        public static string BuildDefaultWebSocketUrl(string baseScheme, string ip, int port, string basePath, string webSocketPath = DefaultWebSocketPath)
        {
            // Only "https", in any letter case, maps to "wss". Every other scheme, including an
            // empty one, gives "ws".
            string wsScheme = string.Equals(baseScheme, "https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
            string normalizedPath = string.IsNullOrWhiteSpace(basePath)
                ? string.Empty
                : basePath.TrimEnd('/');

            if (!string.IsNullOrWhiteSpace(normalizedPath) && !normalizedPath.StartsWith('/'))
            {
                normalizedPath = "/" + normalizedPath;
            }

            string normalizedWebSocketPath = NormalizeWebSocketPath(webSocketPath);

            return $"{wsScheme}://{ip}:{port}{normalizedPath}{normalizedWebSocketPath}";
        }

        private static string NormalizeWebSocketPath(string? webSocketPath)
        {
            // Null, empty or whitespace input yields the default path, and "ws/x" becomes "/ws/x".
            string normalized = string.IsNullOrWhiteSpace(webSocketPath) ? DefaultWebSocketPath : webSocketPath.Trim();
            if (!normalized.StartsWith('/'))
            {
                normalized = "/" + normalized;
            }

            return normalized;
        }

        /// <summary>
        /// These initial values are what Load returns for anything it cannot read from the file.
        /// </summary>
        public class ServerSettingsModel
        {
            public string Ip { get; set; } = "127.0.0.1";
            public int Port { get; set; } = 8080;
            public string BaseScheme { get; set; } = "http";
            public string BasePath { get; set; } = "/jeecg-boot";
            public string WebSocketUrl { get; set; } = string.Empty;
            public string WebSocketPath { get; set; } = DefaultWebSocketPath;
            public bool DisconnectConnection { get; set; } = false;
        }
    }
}
