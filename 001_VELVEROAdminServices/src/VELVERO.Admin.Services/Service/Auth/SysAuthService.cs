/*
 * Authenticates users and issues in-memory session tokens, picking at login time between a local
 * mirror table of remote accounts and a remote HTTP login API, based on configuration flags and a
 * quick reachability probe. A remote login trades credentials for a remote token and then reads
 * the user profile. It creates, updates or re-keys the matching SysUser row, syncs tenants, can
 * page the whole remote user list into SysUser, and rebuilds a per-user role with matched menus. A
 * separate paged pull writes remote users into the jeecg_sys_user mirror table that local logins
 * read, and it deletes mirror rows the remote side no longer returns. Session state is split: the
 * current user lives in an instance field, access tokens in a static dictionary shared by every
 * instance, and failure counters and remote tokens in the cache service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using VELVERO.Admin.Core;
using VELVERO.Admin.Services.Service.Config;
using VELVERO.Admin.Core.Util;
using SqlSugar;
using Prism.Events;
using System.Globalization;
using System.Collections;
using System.Net.Http.Headers;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.Services.Service.Jeecg;

namespace VELVERO.Admin.Services.Service.Auth;

/// <summary>
/// Registered through the singleton marker interface. The instance fields hold the logged-in user
/// and injected services, while the token store, the reset flag and the id seed are static and
/// shared by every instance in the process.
/// </summary>
public class SysAuthService : ISysAuthService, ISingletonDependency
{
    /// <summary>
    /// Jeecg 用户资料
    /// </summary>
    private sealed class JeecgUserProfile
    {
        /// <summary>
        /// Filled only by ParseJeecgUser from one JSON user object. Each property stays null when
        /// its key is missing or has an unusable JSON kind, and callers treat null as "keep the
        /// local value" or "use a default".
        /// </summary>
        public string? Username { get; set; }
        public string? RealName { get; set; }
        public string? NickName { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? Avatar { get; set; }
        public string? Address { get; set; }
        public string? OfficePhone { get; set; }
        public string? JobNum { get; set; }
        public string? IdCardNum { get; set; }
        public string? Remark { get; set; }
        /// <summary>
        /// Parsed with the invariant culture only. Unparseable strings leave it null, so an
        /// existing local birthday is kept on update.
        /// </summary>
        public DateTime? Birthday { get; set; }
        /// <summary>
        /// ResolveUserSex never returns null, so this is null only when the JSON has no "sex" key.
        /// Otherwise unknown codes become Secrecy.
        /// </summary>
        public GenderEnum? Sex { get; set; }
        /// <summary>
        /// Null only when "status" is absent. Any value other than the Enable code, including
        /// unparseable text, becomes Disable.
        /// </summary>
        public StatusEnum? Status { get; set; }
        /// <summary>
        /// Set only when TryResolveTenantId finds a positive id, so a stored value is always
        /// greater than zero.
        /// </summary>
        public long? TenantId { get; set; }
        /// <summary>Jeecg 侧记录创建/修改时间，用于本地「数据有更新」判断</summary>
        public DateTime? JeecgSourceUpdateTime { get; set; }
        /// <summary>
        /// Becomes CreateTime of a newly inserted SysUser or mirror row. When it is null, new
        /// SysUser rows use the current local time instead.
        /// </summary>
        public DateTime? JeecgSourceCreateTime { get; set; }
        /// <summary>Jeecg sys_user.id（雪花 ID），与本端 BIGINT 自增可能不一致，单独落库便于排查</summary>
        public string? JeecgBizUserId { get; set; }
        /// <summary>
        /// Truncated to 64 characters by ParseJeecgUser. DepartIds is capped at 512 and PosTitle at
        /// 32, matching the local column widths the code assumes.
        /// </summary>
        public string? OrgCode { get; set; }
        public string? DepartIds { get; set; }
        public string? PosTitle { get; set; }
        /// <summary>Jeecg 侧密码摘要（与 salt 配合校验）</summary>
        public string? PasswordHex { get; set; }
        /// <summary>
        /// Capped at 64 characters. When a stored user has a non-blank salt, VerifyPassword
        /// switches to the salted JeecgPasswordUtil check instead of CryptogramUtil.
        /// </summary>
        public string? Salt { get; set; }
    }

    /// <summary>
    /// Set after each successful local or remote login and cleared by Logout. Per instance, unlike
    /// the token store. SyncTenantListAsync reads it as an id fallback, and
    /// TryBackgroundSyncJeecgUsersAsync reads it to find the cached remote token.
    /// </summary>
    private SysUser? _currentUser;

    private readonly ISysCacheService _sysCacheService;
    /// <summary>
    /// Almost every query here calls ClearFilter, so SqlSugar's global query filters (such as
    /// tenant or soft-delete filters) do not narrow lookups by account, id or role code.
    /// </summary>
    private readonly ISqlSugarClient _dbContext;
    private readonly ISysConfigService _sysConfigService;
    private readonly IEventAggregator _eventAggregator;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// One client serves every remote call. Only the reachability probe sets its own 2-second
    /// limit; the other requests rely on the client's configured timeout.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILoggerService _logger;

    // 全局 Token，仅内存缓存，不入库
    private static readonly ConcurrentDictionary<string, UserContext> _tokenStore = new();
    /// <summary>
    /// Makes the destructive reset in LoginByJeecgAsync run at most once per process. It is set
    /// only after the reset finishes, so if the reset throws, the next remote login tries it again.
    /// </summary>
    private static bool _localIdentityResetDone;
    /// <summary>
    /// Seeded from current UTC ticks and advanced with Interlocked.Increment. It gives each mirror
    /// user whose varchar id is not a positive long a distinct session id within this process.
    /// </summary>
    private static long _localIdSeed = DateTime.UtcNow.Ticks;
    
    /// <inheritdoc/>
    public SysUser CurrentUser => _currentUser;

    /// <inheritdoc/>
    public event EventHandler<SysUser> UserChanged;

    /// <summary>
    /// Only stores the injected services; no I/O happens until a method is called.
    /// </summary>
    public SysAuthService(ISqlSugarClient dbContext, 
        ISysCacheService sysCacheService, 
        ISysConfigService sysConfigService,
        IEventAggregator eventAggregator,
        IConfiguration configuration,
        HttpClient httpClient,
        ILoggerService logger)
    {
        _dbContext = dbContext;
        _sysCacheService = sysCacheService;
        _sysConfigService = sysConfigService;
        _eventAggregator = eventAggregator;
        _configuration = configuration;
        _httpClient = httpClient;
        _logger = logger;
    }
    
    /// <inheritdoc/>
    public async Task<LoginOutput> LoginAsync(LoginInput request)
    {
        // Declared outside the try so the catch can prefix the friendly exception text with the
        // last remote failure message, when there is one.
        string? jeecgErrorMessage = null;
        try
        {
            // Enabled defaults to false; PreferLocalLogin and FallbackToLocal default to true when
            // missing from configuration.
            var jeecgEnabled = _configuration.GetValue<bool>("JeecgIntegration:Enabled");
            var preferLocal = _configuration.GetValue<bool>("JeecgIntegration:PreferLocalLogin", true);
            var fallbackToLocal = _configuration.GetValue<bool>("JeecgIntegration:FallbackToLocal", true);

            // The probe runs on every login, even when integration is disabled. It returns false
            // at once when BaseUrl is empty; otherwise it costs up to two seconds when the backend
            // is silent.
            var backendReachable = await IsJeecgBackendReachableAsync();

            // With integration off, only the mirror table is checked. localFirstOfflineHint=true
            // picks the offline-style success text.
            if (!jeecgEnabled)
            {
                return await AuthenticateAgainstJeecgMirrorTableAsync(request, jeecgFailureHint: null, localFirstOfflineHint: true);
            }

            // The backend did not answer the probe, so only the mirror table is tried. The hint
            // text appears only in failure messages, because the offline flag already decides the
            // success text.
            if (!backendReachable)
            {
                return await AuthenticateAgainstJeecgMirrorTableAsync(
                    request,
                    "Jeecg服务拒绝连接，请确认后端服务已启动",
                    localFirstOfflineHint: true);
            }

            // Local-first order. A failed mirror check (wrong password, locked or frozen) is an
            // ordinary failure here, so the remote login is still attempted afterwards.
            if (preferLocal)
            {
                // A wrong password in this mirror attempt has already raised the cached failure
                // counter before the remote attempt runs.
                var localFirst = await AuthenticateAgainstJeecgMirrorTableAsync(request, jeecgFailureHint: null, localFirstOfflineHint: true);
                if (localFirst.Success)
                {
                    return localFirst;
                }

                var jeecgResult = await LoginByJeecgAsync(request);
                if (jeecgResult.Success)
                {
                    return jeecgResult;
                }

                jeecgErrorMessage = jeecgResult.Message;
                // With fallback disabled, the remote message replaces the local one entirely.
                if (!fallbackToLocal)
                {
                    return jeecgResult;
                }

                // Both sides failed; MergeLocalLoginFailureWithJeecg decides how the two messages
                // are combined.
                return MergeLocalLoginFailureWithJeecg(localFirst, jeecgErrorMessage);
            }

            // Remote-first order, used when PreferLocalLogin is false and the backend answered the
            // probe.
            var jeecgFirst = await LoginByJeecgAsync(request);
            if (jeecgFirst.Success)
            {
                return jeecgFirst;
            }

            jeecgErrorMessage = jeecgFirst.Message;
            if (!fallbackToLocal)
            {
                return jeecgFirst;
            }
            // Falls back to the mirror table with the remote failure text as hint.
            // localFirstOfflineHint=false makes a success here report that local verification was
            // used after the remote attempt failed.
            return await AuthenticateAgainstJeecgMirrorTableAsync(request, jeecgErrorMessage, localFirstOfflineHint: false);
        }
        catch (Exception ex)
        {
            // Any unexpected exception, such as a database error, is mapped to a readable text by
            // the same translator used for remote transport errors.
            var friendlyError = ToFriendlyJeecgErrorMessage(ex.Message);
            // Example: remote failure "X" then an exception with a refused connection gives
            // "X（Jeecg服务拒绝连接…）"; with no remote failure the text is "登录失败：" plus the friendly
            // error.
            return new LoginOutput
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(jeecgErrorMessage)
                    ? $"登录失败：{friendlyError}"
                    : $"{jeecgErrorMessage}（{friendlyError}）"
            };
        }
    }

    /// <summary>
    /// 仅根据本地镜像表 jeecg_sys_user 做校验。
    /// </summary>
    private async Task<LoginOutput> AuthenticateAgainstJeecgMirrorTableAsync(
        LoginInput request,
        string? jeecgFailureHint,
        bool localFirstOfflineHint)
    {
        // Failure counting is per login name, not per mirror row. Logging in by phone number uses
        // a separate counter from logging in by username.
        var keyPasswordErrorTimes = $"sys_password_error_times:{request.Username}";
        var passwordErrorTimes = _sysCacheService.Get<int>(keyPasswordErrorTimes);
        // A configured maximum of zero or less is replaced by 10.
        var passwordMaxErrorTimes = await _sysConfigService.GetConfigValue<int>("sys_password_max_error_times");
        if (passwordMaxErrorTimes < 1)
        {
            passwordMaxErrorTimes = 10;
        }

        // Example: with a maximum of 10, the tenth wrong password stores 10, and every later
        // attempt is refused here until the cache entry expires 30 minutes after the last failed
        // write.
        if (passwordErrorTimes >= passwordMaxErrorTimes)
        {
            return new LoginOutput { Success = false, Message = "密码错误次数过多，账号已锁定，请半小时后重试！" };
        }

        // Filters by tenant only when TenantId is positive, and matches the name against either
        // username or phone. With a blank Username no name condition is applied. Take(1) has no
        // ordering, so when several rows match, the database decides which one is used.
        var mirrorCandidates = await _dbContext.Queryable<JeecgSysUser>()
            .ClearFilter()
            .WhereIF(request.TenantId > 0, u => u.LoginTenantId == request.TenantId)
            .WhereIF(!string.IsNullOrWhiteSpace(request.Username), u =>
                u.Username == request.Username || (u.Phone != null && u.Phone == request.Username))
            .Take(1)
            .ToListAsync();

        var mirrorUser = mirrorCandidates.FirstOrDefault();
        // Unknown accounts do not increment the failure counter, so they can never become locked.
        if (mirrorUser == null)
        {
            return new LoginOutput
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(jeecgFailureHint) ? "用户名或密码错误" : $"用户名或密码错误。{jeecgFailureHint}"
            };
        }

        // A null status counts as active; only a present value other than 1 blocks the login
        // before any password check.
        if (mirrorUser.Status.HasValue && mirrorUser.Status.Value != 1)
        {
            return new LoginOutput { Success = false, Message = "账号已冻结" };
        }

        // Built before verification because VerifyPassword reads Account, Password and
        // JeecgPasswordSalt from the SysUser shape rather than from the mirror row.
        var sessionUser = BuildSessionUserFromMirrorUser(mirrorUser);
        // On a mismatch VerifyPassword has already written the incremented counter, so this method
        // only needs to build the failure message.
        if (VerifyPassword(request.Password, keyPasswordErrorTimes, passwordErrorTimes, sessionUser))
        {
            // Order matters: the current user is set before UserChanged fires so handlers can read
            // CurrentUser, and the counter is cleared only after success.
            _currentUser = sessionUser;
            UserChanged?.Invoke(this, _currentUser);
            _sysCacheService.Remove(keyPasswordErrorTimes);

            string successMessage;
            // The success text depends on how this method was reached: offline or local-first,
            // fallback after a remote failure, or a plain success.
            if (localFirstOfflineHint)
            {
                successMessage = "登录成功（本地验证；与 MES 断连时数据保留在本机，恢复连接后可再与后台同步）";
            }
            else if (!string.IsNullOrWhiteSpace(jeecgFailureHint))
            {
                successMessage = "登录成功（后台不可达或 Jeecg 未通过，已使用本地账号验证）";
            }
            else
            {
                successMessage = "登录成功";
            }

            return new LoginOutput
            {
                Success = true,
                Message = successMessage,
                User = _currentUser,
                Token = await GenerateToken(sessionUser)
            };
        }

        return new LoginOutput
        {
            Success = false,
            Message = string.IsNullOrWhiteSpace(jeecgFailureHint) ? "用户名或密码错误" : $"用户名或密码错误。{jeecgFailureHint}"
        };
    }

    /// <summary>
    /// jeecg_sys_user 的主键为 varchar，无法解析为正整数时使用进程内递增种子作为会话主键。
    /// </summary>
    private SysUser BuildSessionUserFromMirrorUser(JeecgSysUser mirrorUser)
    {
        // Example: mirror id "42" gives session id 42, while "abc", "0" or "-5" take the next
        // value from the process-wide seed instead.
        long sessionId;
        if (!long.TryParse(mirrorUser.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out sessionId) || sessionId <= 0)
        {
            sessionId = Interlocked.Increment(ref _localIdSeed);
        }

        return new SysUser
        {
            Id = sessionId,
            Account = mirrorUser.Username ?? string.Empty,
            RealName = !string.IsNullOrWhiteSpace(mirrorUser.Realname) ? mirrorUser.Realname! : mirrorUser.Username ?? string.Empty,
            Password = mirrorUser.Password ?? string.Empty,
            JeecgPasswordSalt = mirrorUser.Salt,
            Phone = mirrorUser.Phone,
            Email = mirrorUser.Email,
            JobNum = mirrorUser.WorkNo,
            Status = mirrorUser.Status.GetValueOrDefault() == 1 ? StatusEnum.Enable : StatusEnum.Disable,
            TenantId = mirrorUser.LoginTenantId ?? _configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId") ?? 1300000000001,
            AccountType = AccountTypeEnum.NormalUser,
            OrgId = 0,
            PosId = 0
        };
    }
    
    /// <summary>
    /// Returns true for any 2xx answer within two seconds. Its default path differs from
    /// SyncAllJeecgUsersAsync's default for the same UserListPath key, so the two only agree when
    /// the key is set.
    /// </summary>
    private async Task<bool> IsJeecgBackendReachableAsync()
    {
        var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl")?.TrimEnd('/');
        var userListPath = _configuration.GetValue<string>("JeecgIntegration:UserListPath") ?? "/sys/user/scada/queryUser";
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return false;
        }
        // 仅探测监听与 HTTP 应答：HTTP 成功但业务上 success=false 的响应也视为「可达」
        var probeUrl = baseUrl + userListPath + "?pageNo=1&pageSize=1&includeDetail=false";
        try
        {
            // Timeouts, DNS failures and refused connections all surface as exceptions and end up
            // as false in the catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var req = new HttpRequestMessage(HttpMethod.Get, probeUrl);
            using var resp = await _httpClient.SendAsync(req, cts.Token);
            // Non-2xx statuses count as unreachable, while a 2xx body carrying success=false still
            // counts as reachable.
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 合并本地校验失败与 Jeecg 登录失败的提示
    /// </summary>
    private static LoginOutput MergeLocalLoginFailureWithJeecg(LoginOutput localFailure, string? jeecgMessage)
    {
        // Merges the two failure messages. A successful local result is passed through unchanged,
        // although LoginAsync only calls this after a local failure.
        if (localFailure.Success)
        {
            return localFailure;
        }

        // Compares against the exact generic text, so lock, frozen and hint-carrying messages keep
        // their own text and only get the remote message appended after "。".
        if (!string.Equals(localFailure.Message, "用户名或密码错误", StringComparison.Ordinal))
        {
            return string.IsNullOrWhiteSpace(jeecgMessage)
                ? localFailure
                : new LoginOutput { Success = false, Message = $"{localFailure.Message}。{jeecgMessage}" };
        }

        // For the generic local failure plus a transport-level remote failure, the remote text
        // replaces the local one and an advice sentence about syncing password and salt is added.
        if (!string.IsNullOrWhiteSpace(jeecgMessage) && IsJeecgTransportUnreachableMessage(jeecgMessage))
        {
            return new LoginOutput
            {
                Success = false,
                Message = $"{jeecgMessage} 本地账号校验未通过时，请确认已从 MES 同步 password 与 jeecg_password_salt，且登录名与 Jeecg 的 username 一致。"
            };
        }

        // Example: local "用户名或密码错误" plus remote "密码错误" gives "用户名或密码错误。密码错误"; a blank remote
        // message leaves the local text alone.
        return new LoginOutput
        {
            Success = false,
            Message = string.IsNullOrWhiteSpace(jeecgMessage) ? localFailure.Message : $"{localFailure.Message}。{jeecgMessage}"
        };
    }

    /// <summary>
    /// Classifies a message as a transport failure by substring. English phrases match
    /// case-insensitively and Chinese phrases ordinally, so both raw exception texts and the output
    /// of ToFriendlyJeecgErrorMessage are recognised.
    /// </summary>
    private static bool IsJeecgTransportUnreachableMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("Connection refused", StringComparison.OrdinalIgnoreCase)
               || message.Contains("积极拒绝", StringComparison.Ordinal)
               || message.Contains("拒绝连接", StringComparison.Ordinal)
               || message.Contains("No connection could be made", StringComparison.OrdinalIgnoreCase)
               || message.Contains("无法连接", StringComparison.Ordinal)
               || message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
               || message.Contains("超时", StringComparison.Ordinal)
               || message.Contains("No such host", StringComparison.OrdinalIgnoreCase)
               || message.Contains("不知道这样的主机", StringComparison.Ordinal);
    }

    /// <summary>
    /// Remote login pipeline: POST credentials, read the remote token, GET the user info, map or
    /// create the local SysUser, optionally re-key it, sync profile, tenants, the user list and
    /// permissions, then cache the remote token and issue a local token. Any exception ends the
    /// login with a friendly message.
    /// </summary>
    private async Task<LoginOutput> LoginByJeecgAsync(LoginInput request)
    {
        try
        {
            var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl")?.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                // Configuration problems are returned as failures rather than thrown, so
                // LoginAsync can still fall back to the mirror table.
                return new LoginOutput { Success = false, Message = "JeecgIntegration 已启用，但未配置 BaseUrl" };
            }

            var loginPath = _configuration.GetValue<string>("JeecgIntegration:LoginPath") ?? "/sys/login";
            var userInfoPath = _configuration.GetValue<string>("JeecgIntegration:UserInfoPath") ?? "/sys/user/getUserInfo";
            var loginUrl = baseUrl + loginPath;
            var userInfoUrl = baseUrl + userInfoPath;

            // Fixed field names of the remote login body; RememberMe is passed through as given.
            var payload = new Dictionary<string, object?>
            {
                ["username"] = request.Username,
                ["password"] = request.Password,
                ["rememberMe"] = request.RememberMe
            };

            var captcha = _configuration.GetValue<string>("JeecgIntegration:Captcha");
            var checkKey = _configuration.GetValue<string>("JeecgIntegration:CheckKey");
            // Captcha and check key come from configuration, not from the user, and are sent only
            // when non-blank.
            if (!string.IsNullOrWhiteSpace(captcha)) payload["captcha"] = captcha;
            if (!string.IsNullOrWhiteSpace(checkKey)) payload["checkKey"] = checkKey;

            using var loginResponse = await _httpClient.PostAsJsonAsync(loginUrl, payload);
            if (!loginResponse.IsSuccessStatusCode)
            {
                return new LoginOutput { Success = false, Message = $"Jeecg登录请求失败：HTTP {(int)loginResponse.StatusCode}" };
            }

            var loginJson = await loginResponse.Content.ReadAsStringAsync();
            using var loginDoc = JsonDocument.Parse(loginJson);
            var loginRoot = loginDoc.RootElement;

            // "success" must be a JSON boolean. GetBoolean throws on other kinds, which lands in
            // this method's catch.
            var loginSuccess = loginRoot.TryGetProperty("success", out var successEl) && successEl.GetBoolean();
            if (!loginSuccess)
            {
                var loginMsg = loginRoot.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "Jeecg登录失败";
                return new LoginOutput { Success = false, Message = loginMsg ?? "Jeecg登录失败" };
            }

            // The token and the tenant list are read from "result". tenantListElement stays usable
            // only while loginDoc is alive, and loginDoc is disposed at the end of this method,
            // after SyncTenantListAsync has used it.
            string? jeecgToken = null;
            JsonElement tenantListElement = default;
            bool hasTenantList = false;
            if (loginRoot.TryGetProperty("result", out var resultEl) && resultEl.ValueKind == JsonValueKind.Object)
            {
                if (resultEl.TryGetProperty("token", out var tokenEl))
                {
                    jeecgToken = tokenEl.GetString();
                }

                if (resultEl.TryGetProperty("tenantList", out var tenantListEl) && tenantListEl.ValueKind == JsonValueKind.Array)
                {
                    tenantListElement = tenantListEl;
                    hasTenantList = true;
                }
            }

            // A success answer without a token is treated as a failure, because every later call
            // needs the X-Access-Token header.
            if (string.IsNullOrWhiteSpace(jeecgToken))
            {
                return new LoginOutput { Success = false, Message = "Jeecg登录成功但未返回 token" };
            }

            using var userReq = new HttpRequestMessage(HttpMethod.Get, userInfoUrl);
            userReq.Headers.TryAddWithoutValidation("X-Access-Token", jeecgToken);

            using var userResponse = await _httpClient.SendAsync(userReq);
            if (!userResponse.IsSuccessStatusCode)
            {
                return new LoginOutput { Success = false, Message = $"获取Jeecg用户信息失败：HTTP {(int)userResponse.StatusCode}" };
            }

            var userJson = await userResponse.Content.ReadAsStringAsync();
            using var userDoc = JsonDocument.Parse(userJson);
            var userRoot = userDoc.RootElement;

            // The user-info call must report success=true as well. Its message, or a default text,
            // becomes the login failure.
            if (!userRoot.TryGetProperty("success", out var userSuccessEl) || !userSuccessEl.GetBoolean())
            {
                var userMsg = userRoot.TryGetProperty("message", out var userMsgEl) ? userMsgEl.GetString() : "获取Jeecg用户信息失败";
                return new LoginOutput { Success = false, Message = userMsg ?? "获取Jeecg用户信息失败" };
            }

            // Defaults to the typed login name, so a user-info answer with no username still maps
            // to an account.
            var remoteUsername = request.Username;
            string? remoteRealName = null;
            string? remoteNickName = null;
            string? remotePhone = null;
            string? remoteEmail = null;
            string? remoteAvatar = null;
            string? remoteAddress = null;
            string? remoteOfficePhone = null;
            string? remoteJobNum = null;
            string? remoteIdCardNum = null;
            string? remoteRemark = null;
            DateTime? remoteBirthday = null;
            GenderEnum? remoteSex = null;
            StatusEnum? remoteStatus = null;
            long? remoteLoginTenantId = null;
            DateTime? remoteJeecgUpdateTime = null;
            // 与 Jeecg sys_user.id 一致时作为本地主键（保证跨端数据对齐）
            long? remoteJeecgUserId = null;
            // Raw id text is kept separately so it can be stored even when it does not parse as a
            // positive long.
            string? remoteJeecgIdRaw = null;

            if (userRoot.TryGetProperty("result", out var userResultEl) &&
                userResultEl.ValueKind == JsonValueKind.Object &&
                userResultEl.TryGetProperty("userInfo", out var userInfoEl) &&
                userInfoEl.ValueKind == JsonValueKind.Object)
            {
                if (userInfoEl.TryGetProperty("id", out var jeecgUserIdEl))
                {
                    // Numbers are kept as raw JSON text and strings as given. Any other JSON kind
                    // leaves the raw id null.
                    remoteJeecgUserId = TryParseJeecgSnowflakeUserIdFromJson(jeecgUserIdEl);
                    remoteJeecgIdRaw = jeecgUserIdEl.ValueKind == JsonValueKind.String
                        ? jeecgUserIdEl.GetString()
                        : jeecgUserIdEl.ValueKind == JsonValueKind.Number
                            ? jeecgUserIdEl.GetRawText()
                            : null;
                }

                // GetString throws on values that are neither string nor null, so an unexpected
                // field type ends the login through the outer catch.
                if (userInfoEl.TryGetProperty("username", out var usernameEl)) remoteUsername = usernameEl.GetString() ?? remoteUsername;
                if (userInfoEl.TryGetProperty("realname", out var realnameEl)) remoteRealName = realnameEl.GetString();
                if (userInfoEl.TryGetProperty("nickname", out var nicknameEl)) remoteNickName = nicknameEl.GetString();
                if (userInfoEl.TryGetProperty("phone", out var phoneEl)) remotePhone = phoneEl.GetString();
                if (userInfoEl.TryGetProperty("email", out var emailEl)) remoteEmail = emailEl.GetString();
                if (userInfoEl.TryGetProperty("avatar", out var avatarEl)) remoteAvatar = avatarEl.GetString();
                if (userInfoEl.TryGetProperty("address", out var addressEl)) remoteAddress = addressEl.GetString();
                if (userInfoEl.TryGetProperty("telephone", out var telephoneEl)) remoteOfficePhone = telephoneEl.GetString();
                if (userInfoEl.TryGetProperty("workNo", out var workNoEl)) remoteJobNum = workNoEl.GetString();
                if (userInfoEl.TryGetProperty("idCard", out var idCardEl)) remoteIdCardNum = idCardEl.GetString();
                if (userInfoEl.TryGetProperty("description", out var descriptionEl)) remoteRemark = descriptionEl.GetString();
                // Unlike ParseJeecgUser, the birthday here is parsed with the current culture.
                if (userInfoEl.TryGetProperty("birthday", out var birthdayEl) &&
                    birthdayEl.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(birthdayEl.GetString(), out var birthday))
                {
                    remoteBirthday = birthday;
                }
                if (userInfoEl.TryGetProperty("sex", out var sexEl))
                {
                    remoteSex = ResolveUserSex(sexEl);
                }
                if (userInfoEl.TryGetProperty("status", out var statusEl))
                {
                    remoteStatus = ResolveUserStatus(statusEl);
                }
                // loginTenantId is accepted here only as a JSON number; string forms handled by
                // TryResolveTenantId are ignored on this path.
                if (userInfoEl.TryGetProperty("loginTenantId", out var tenantIdEl) &&
                    tenantIdEl.ValueKind == JsonValueKind.Number &&
                    tenantIdEl.TryGetInt64(out var tenantId))
                {
                    remoteLoginTenantId = tenantId;
                }

                if (userInfoEl.TryGetProperty("updateTime", out var loginUpdateEl))
                {
                    remoteJeecgUpdateTime = TryParseJeecgRemoteDateTime(loginUpdateEl);
                }
            }

            // When enabled, the first successful remote login in the process wipes local users,
            // roles, tenants and their links before any mapping is done.
            var resetLocalIdentity = _configuration.GetValue<bool>("JeecgIntegration:ResetLocalIdentityDataOnJeecgLogin", false);
            if (resetLocalIdentity && !_localIdentityResetDone)
            {
                await ResetLocalIdentityDataAsync();
                _localIdentityResetDone = true;
            }

            var useJeecgUserIdAsLocalPk = _configuration.GetValue<bool>("JeecgIntegration:UseJeecgUserIdAsLocalPrimaryKey", true);

            // Matches by account, or by phone when the remote phone is non-empty, so a local
            // account under a different name but the same phone is reused.
            var localUser = await _dbContext
                .Queryable<SysUser>()
                .Includes(u => u.SysOrg)
                .ClearFilter()
                .Where(u => u.Account == remoteUsername || (!string.IsNullOrEmpty(remotePhone) && u.Phone == remotePhone))
                .FirstAsync();

            if (localUser == null)
            {
                // Without auto-provisioning, a remote-authenticated user with no local account is
                // refused with a message naming the account.
                var autoProvision = _configuration.GetValue<bool>("JeecgIntegration:AutoProvisionLocalUser", true);
                if (!autoProvision)
                {
                    return new LoginOutput
                    {
                        Success = false,
                        Message = $"Jeecg认证成功，但本地未找到账号映射：{remoteUsername}。请先在工控端创建同名账号。"
                    };
                }

                // The lowest-id user acts as template for organisation, position and tenant
                // fallbacks; it is null when the table is empty.
                var templateUser = await _dbContext
                    .Queryable<SysUser>()
                    .ClearFilter()
                    .OrderBy(u => u.Id)
                    .FirstAsync();

                var defaultTenantId = _configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId");
                // 与用户同步一致：先取用户自己的登录租户，没有才落默认租户（默认租户下的账号才是系统管理员）
                var targetTenantId = remoteLoginTenantId is > 0 ? remoteLoginTenantId.Value : defaultTenantId ?? templateUser?.TenantId ?? 1300000000001L;
                var newUser = new SysUser
                {
                    Account = remoteUsername,
                    RealName = string.IsNullOrWhiteSpace(remoteRealName) ? remoteUsername : remoteRealName,
                    NickName = remoteNickName,
                    Password = CryptogramUtil.Encrypt(Guid.NewGuid().ToString("N")),
                    Sex = remoteSex ?? GenderEnum.Secrecy,
                    Birthday = remoteBirthday,
                    Phone = remotePhone,
                    OfficePhone = remoteOfficePhone,
                    Email = remoteEmail,
                    Avatar = remoteAvatar,
                    Address = remoteAddress,
                    JobNum = remoteJobNum,
                    IdCardNum = remoteIdCardNum,
                    Remark = remoteRemark,
                    Status = remoteStatus ?? StatusEnum.Enable,
                    AccountType = targetTenantId == (defaultTenantId ?? 0) ? AccountTypeEnum.SysAdmin : AccountTypeEnum.NormalUser,
                    TenantId = targetTenantId,
                    OrgId = templateUser?.OrgId ?? 0,
                    PosId = templateUser?.PosId ?? 0,
                    JeecgUpdateTime = remoteJeecgUpdateTime,
                    CreateTime = DateTime.Now,
                    UpdateTime = DateTime.Now
                };
                long assignUserId;
                // Example: remote id 1234 not yet used locally becomes the primary key; if another
                // row already has id 1234, or reuse is disabled, the id is the current maximum
                // plus one.
                if (useJeecgUserIdAsLocalPk && remoteJeecgUserId.HasValue && remoteJeecgUserId.Value > 0)
                {
                    var idOccupied = await _dbContext
                        .Queryable<SysUser>()
                        .ClearFilter()
                        .AnyAsync(u => u.Id == remoteJeecgUserId.Value);
                    assignUserId = idOccupied ? await TakeNextSysUserIdAsync() : remoteJeecgUserId.Value;
                }
                else
                {
                    assignUserId = await TakeNextSysUserIdAsync();
                }

                newUser.Id = assignUserId;
                if (!string.IsNullOrWhiteSpace(remoteJeecgIdRaw))
                {
                    // Raw id text is stored, capped at 64 characters.
                    newUser.JeecgBizUserId = TruncateJeecgSyncField(remoteJeecgIdRaw, 64);
                }

                await _dbContext.Insertable(newUser).ExecuteCommandAsync();

                // Re-read by account so the in-memory user includes SysOrg and exactly the values
                // the database stored.
                localUser = await _dbContext
                    .Queryable<SysUser>()
                    .Includes(u => u.SysOrg)
                    .ClearFilter()
                    .Where(u => u.Account == remoteUsername)
                    .FirstAsync();

                if (localUser == null)
                {
                    return new LoginOutput { Success = false, Message = "Jeecg认证成功，但本地自动建档失败。" };
                }
            }

            // 已有本地账号且与 Jeecg id 不一致时（例如曾用自增 / 旧数据）→ 迁移主键，会话、权限表一并更新
            if (useJeecgUserIdAsLocalPk
                && remoteJeecgUserId.HasValue
                && remoteJeecgUserId.Value > 0
                && localUser.Id != remoteJeecgUserId.Value)
            {
                // Re-keying is skipped when a different account already owns the remote id, so two
                // users never get the same primary key.
                var idBlocked = await _dbContext
                    .Queryable<SysUser>()
                    .ClearFilter()
                    .Where(u => u.Id == remoteJeecgUserId.Value && u.Account != remoteUsername)
                    .AnyAsync();
                if (!idBlocked)
                {
                    var oldUid = localUser.Id;
                    // After the id changes, the remote token cached under the old id is dropped,
                    // because the cache key is built from the user id.
                    await TryMigrateSysUserPrimaryKeyToJeecgIdAsync(oldUid, remoteJeecgUserId.Value);
                    _sysCacheService.Remove($"jeecg:token:{oldUid}");
                    // Re-read by account after migration; if the lookup fails, the stale object is
                    // kept.
                    localUser = await _dbContext
                        .Queryable<SysUser>()
                        .Includes(u => u.SysOrg)
                        .ClearFilter()
                        .Where(u => u.Account == remoteUsername)
                        .FirstAsync() ?? localUser;
                }
            }

            // From here on, the remote profile overwrites the local one. Nullable contact fields
            // take remote nulls as they are, while RealName, Birthday, Sex, Status, tenant and
            // JeecgUpdateTime change only when the remote side supplied them.
            if (!string.IsNullOrWhiteSpace(remoteJeecgIdRaw))
            {
                localUser.JeecgBizUserId = TruncateJeecgSyncField(remoteJeecgIdRaw, 64);
            }
            if (!string.IsNullOrWhiteSpace(remoteRealName)) localUser.RealName = remoteRealName;
            localUser.NickName = remoteNickName;
            localUser.Phone = remotePhone;
            localUser.Email = remoteEmail;
            localUser.Avatar = remoteAvatar;
            localUser.Address = remoteAddress;
            localUser.OfficePhone = remoteOfficePhone;
            localUser.JobNum = remoteJobNum;
            localUser.IdCardNum = remoteIdCardNum;
            localUser.Remark = remoteRemark;
            if (remoteBirthday.HasValue) localUser.Birthday = remoteBirthday;
            if (remoteSex.HasValue) localUser.Sex = remoteSex.Value;
            if (remoteStatus.HasValue) localUser.Status = remoteStatus.Value;
            if (remoteLoginTenantId.HasValue && remoteLoginTenantId.Value > 0)
            {
                localUser.TenantId = remoteLoginTenantId.Value;
            }
            if (remoteJeecgUpdateTime.HasValue)
            {
                localUser.JeecgUpdateTime = remoteJeecgUpdateTime;
            }
            localUser.UpdateTime = DateTime.Now;

            var defaultSyncTenantId = _configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId");
            // This only promotes users in the default tenant to SysAdmin; it never demotes anyone.
            if (defaultSyncTenantId.HasValue && localUser.TenantId == defaultSyncTenantId.Value)
            {
                localUser.AccountType = AccountTypeEnum.SysAdmin;
            }

            // SyncUserProfileToLocal defaults to true. When false, the changes stay in memory, yet
            // still become the current user and feed the token below.
            var syncToLocal = _configuration.GetValue<bool>("JeecgIntegration:SyncUserProfileToLocal", true);
            if (syncToLocal)
            {
                await _dbContext.Updateable(localUser)
                    .UpdateColumns(u => new
                    {
                        u.RealName,
                        u.NickName,
                        u.Phone,
                        u.Email,
                        u.Avatar,
                        u.Address,
                        u.OfficePhone,
                        u.JobNum,
                        u.IdCardNum,
                        u.Remark,
                        u.Birthday,
                        u.Sex,
                        u.Status,
                        u.TenantId,
                        u.AccountType,
                        u.JeecgUpdateTime,
                        u.JeecgBizUserId,
                        u.UpdateTime
                    })
                    .ExecuteCommandAsync();
            }

            // Tenants from the login answer are created or updated before users are synced, so
            // user tenant ids can refer to them.
            if (hasTenantList)
            {
                await SyncTenantListAsync(tenantListElement);
            }

            // Defaults to true here, while TryBackgroundSyncJeecgUsersAsync reads the same key
            // with a default of false.
            var syncAllUsersOnLogin = _configuration.GetValue<bool>("JeecgIntegration:SyncAllUsersOnJeecgLogin", true);
            var userListSyncHint = string.Empty;
            if (syncAllUsersOnLogin)
            {
                // allowScadaIncrementalQuery=false makes paths containing "scada" page the full
                // list during login. A failed or empty sync does not fail the login; it only adds
                // a hint to the success message.
                var (syncListOk, _) = await SyncAllJeecgUsersAsync(baseUrl, jeecgToken!, localUser, allowScadaIncrementalQuery: false);
                if (!syncListOk)
                {
                    userListSyncHint = "（提示：Jeecg 用户列表同步未拉到任何记录，用户管理可能为空；请检查 queryUser 接口、网络及程序运行目录下的 Admin.NET.db。）";
                }

                // Re-read by id because the list sync may have changed this user's tenant, account
                // type or password.
                localUser = await _dbContext
                    .Queryable<SysUser>()
                    .Includes(u => u.SysOrg)
                    .ClearFilter()
                    .Where(u => u.Id == localUser.Id)
                    .FirstAsync() ?? localUser;
            }

            // 全量列表落库后再插入 sys_user_role，否则 sys_role / 等外键尚不存在。
            await SyncJeecgPermissionToLocalAsync(baseUrl, jeecgToken!, localUser);

            _currentUser = localUser;
            UserChanged?.Invoke(this, _currentUser);
            // The remote token is cached for eight hours under the local user id.
            // TryBackgroundSyncJeecgUsersAsync reads it for authenticated list pulls.
            _sysCacheService.Set($"jeecg:token:{localUser.Id}", jeecgToken!, TimeSpan.FromHours(8));

            return new LoginOutput
            {
                Success = true,
                Message = string.IsNullOrEmpty(userListSyncHint) ? "登录成功" : $"登录成功{userListSyncHint}",
                User = _currentUser,
                Token = await GenerateToken(localUser)
            };
        }
        catch (Exception ex)
        {
            // Unlike LoginAsync's catch, this returns a remote-prefixed message. The caller may
            // still fall back to the mirror table with it as hint.
            var friendlyError = ToFriendlyJeecgErrorMessage(ex.Message);
            return new LoginOutput { Success = false, Message = $"Jeecg登录失败：{friendlyError}" };
        }
    }

    /// <summary>
    /// Upserts one SysTenant per tenant entry of the login answer, keyed by the remote numeric
    /// tenant id.
    /// </summary>
    private async Task SyncTenantListAsync(JsonElement tenantListElement)
    {
        if (tenantListElement.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // The lowest-id tenant provides connection and display settings for new tenants; it is
        // null when no tenant exists.
        var templateTenant = await _dbContext
            .Queryable<SysTenant>()
            .ClearFilter()
            .OrderBy(t => t.Id)
            .FirstAsync();

        foreach (var tenantItem in tenantListElement.EnumerateArray())
        {
            if (tenantItem.ValueKind != JsonValueKind.Object) continue;
            // Non-object entries and entries without a positive integral id are skipped.
            if (!tenantItem.TryGetProperty("id", out var idEl) || !idEl.TryGetInt64(out var tenantId) || tenantId <= 0)
                continue;

            var tenantName = tenantItem.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
            var companyLogo = tenantItem.TryGetProperty("companyLogo", out var logoEl) ? logoEl.GetString() : null;
            // A missing or non-numeric status yields Disable, so such tenants are stored as
            // disabled.
            var status = ResolveTenantStatus(tenantItem);

            var exists = await _dbContext
                .Queryable<SysTenant>()
                .ClearFilter()
                .Where(t => t.Id == tenantId)
                .AnyAsync();

            if (exists)
            {
                // Existing tenants keep their title when the remote name is blank, but the logo is
                // always overwritten, even with null.
                await _dbContext.Updateable<SysTenant>()
                    .SetColumns(t => t.Title == (string.IsNullOrWhiteSpace(tenantName) ? t.Title : tenantName))
                    .SetColumns(t => t.Logo == companyLogo)
                    .SetColumns(t => (int)t.Status == (int)status)
                    .SetColumns(t => t.UpdateTime == DateTime.Now)
                    .Where(t => t.Id == tenantId)
                    .ExecuteCommandAsync();
                continue;
            }

            var newTenant = new SysTenant
            {
                Id = tenantId,
                UserId = templateTenant?.UserId ?? _currentUser?.Id ?? 0,
                OrgId = templateTenant?.OrgId ?? _currentUser?.OrgId ?? 0,
                TenantType = templateTenant?.TenantType ?? TenantTypeEnum.Id,
                DbType = templateTenant?.DbType ?? DbType.Sqlite,
                Connection = templateTenant?.Connection,
                ConfigId = templateTenant?.ConfigId,
                SlaveConnections = templateTenant?.SlaveConnections,
                EnableReg = templateTenant?.EnableReg ?? YesNoEnum.N,
                RegWayId = templateTenant?.RegWayId,
                Logo = companyLogo,
                Title = string.IsNullOrWhiteSpace(tenantName) ? $"租户{tenantId}" : tenantName!,
                ViceTitle = templateTenant?.ViceTitle,
                ViceDesc = templateTenant?.ViceDesc,
                Watermark = templateTenant?.Watermark,
                Copyright = templateTenant?.Copyright,
                Icp = templateTenant?.Icp,
                IcpUrl = templateTenant?.IcpUrl,
                OrderNo = templateTenant?.OrderNo ?? 100,
                Remark = templateTenant?.Remark,
                Status = status,
                CreateTime = DateTime.Now,
                UpdateTime = DateTime.Now,
            };

            await _dbContext.Insertable(newTenant).ExecuteCommandAsync();
        }
    }

    /// <summary>
    /// 当前实例更换为 Jeecg 用户体系时清空本地身份与授权数据
    /// </summary>
    private async Task ResetLocalIdentityDataAsync()
    {
        // Deletes link tables before their parents (user-role, role-menu, roles, tenant-menu,
        // tenants, users) inside one transaction, so a failure leaves everything in place.
        await _dbContext.Ado.BeginTranAsync();
        try
        {
            await _dbContext.Deleteable<SysUserRole>().ExecuteCommandAsync();
            await _dbContext.Deleteable<SysRoleMenu>().ExecuteCommandAsync();
            await _dbContext.Deleteable<SysRole>().ExecuteCommandAsync();
            await _dbContext.Deleteable<SysTenantMenu>().ExecuteCommandAsync();
            await _dbContext.Deleteable<SysTenant>().ExecuteCommandAsync();
            await _dbContext.Deleteable<SysUser>().ExecuteCommandAsync();
            await _dbContext.Ado.CommitTranAsync();

            try
            {
                // Saving a fresh sync state clears the stored watermark, so the next user list
                // sync starts with a full pull.
                var store = new JeecgSyncStateStore();
                store.Save(new JeecgSyncState());
            }
            catch
            {
                /* 状态文件写失败不应阻断已完成的清库 */
            }
        }
        catch
        {
            // Rolls back and rethrows. LoginByJeecgAsync turns that into a failed login and leaves
            // the once-per-process flag unset.
            await _dbContext.Ado.RollbackTranAsync();
            throw;
        }
    }

    /// <summary>
    /// Rebuilds one role per local user from the remote permission answer: it gathers codes and
    /// route keys, finds or creates the role, relinks the user to it, and refills its menus. Any
    /// HTTP or JSON-level failure returns early without changing the database.
    /// </summary>
    private async Task SyncJeecgPermissionToLocalAsync(string baseUrl, string jeecgToken, SysUser localUser)
    {
        var permissionPath = _configuration.GetValue<string>("JeecgIntegration:UserPermissionPath") ?? "/sys/permission/getUserPermissionByToken";
        var requestUrl = baseUrl + permissionPath;

        using var req = new HttpRequestMessage(HttpMethod.Get, requestUrl);
        req.Headers.TryAddWithoutValidation("X-Access-Token", jeecgToken);
        using var resp = await _httpClient.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            return;
        }

        var json = await resp.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("success", out var successEl) || !successEl.GetBoolean())
        {
            return;
        }

        if (!root.TryGetProperty("result", out var resultEl) || resultEl.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // Case-insensitive sets, so "User:Add" and "user:add" count as the same code.
        var permissionCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var routeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // codeList strings are added as given (not normalized), while codes found in the menu tree
        // go through Normalize.
        if (resultEl.TryGetProperty("codeList", out var codeListEl) && codeListEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in codeListEl.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                {
                    permissionCodes.Add(item.GetString()!);
                }
            }
        }

        if (resultEl.TryGetProperty("menu", out var menuEl))
        {
            CollectJeecgMenuKeys(menuEl, routeKeys, permissionCodes);
        }

        // Example: account "Op01" gives role code "jeecg_sync_op01". Lowercasing makes accounts
        // that differ only in case share one role.
        var roleCode = ("jeecg_sync_" + localUser.Account).ToLowerInvariant();
        var role = await _dbContext
            .Queryable<SysRole>()
            .ClearFilter()
            .Where(r => r.Code == roleCode)
            .FirstAsync();

        if (role == null)
        {
            role = new SysRole
            {
                Name = "Jeecg同步角色_" + localUser.Account,
                Code = roleCode,
                TenantId = localUser.TenantId ?? 0,
                DataScope = DataScopeEnum.All,
                Status = StatusEnum.Enable,
                OrderNo = 1,
                Remark = "Jeecg同步自动生成",
                CreateTime = DateTime.Now,
                UpdateTime = DateTime.Now
            };

            // The id is the table maximum plus one, because the insert supplies the key itself.
            role.Id = await TakeNextSysRoleIdAsync();
            await _dbContext.Insertable(role).ExecuteCommandAsync();
            role = await _dbContext
                .Queryable<SysRole>()
                .ClearFilter()
                .Where(r => r.Code == roleCode)
                .FirstAsync();
        }

        if (role == null)
        {
            return;
        }

        // All of the user's role links are removed first, so after the insert the user holds
        // exactly this synced role.
        await _dbContext.Deleteable<SysUserRole>().Where(x => x.UserId == localUser.Id).ExecuteCommandAsync();
        // Link ids are also taken as maximum plus one, starting from 1 on an empty table.
        var maxUserRoleId = await _dbContext.Queryable<SysUserRole>().ClearFilter().MaxAsync(x => (long?)x.Id) ?? 0;
        await _dbContext.Insertable(new SysUserRole
        {
            Id = maxUserRoleId + 1,
            UserId = localUser.Id,
            RoleId = role.Id
        }).ExecuteCommandAsync();

        // The role's menu links are cleared before refilling; if nothing matches below, the role
        // ends up with no menus.
        await _dbContext.Deleteable<SysRoleMenu>().Where(x => x.RoleId == role.Id).ExecuteCommandAsync();

        // Only enabled, non-button menus are candidates, so button permissions are never granted
        // through this role.
        var localMenus = await _dbContext
            .Queryable<SysMenu>()
            .ClearFilter()
            .Where(m => m.Type != MenuTypeEnum.Btn && m.Status == StatusEnum.Enable)
            .ToListAsync();

        var defaultTenantId = _configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId");
        // Users in the configured default tenant get every candidate menu, without any matching.
        var useAllMenus = defaultTenantId.HasValue && localUser.TenantId == defaultTenantId.Value;

        var matchedMenuIds = useAllMenus
            ? localMenus
                .Select(m => m.Id)
                .Distinct()
                .ToList()
            : localMenus
                .Where(m => IsLocalMenuMatchedByJeecg(m, routeKeys, permissionCodes))
                .Select(m => m.Id)
                .Distinct()
                .ToList();

        if (matchedMenuIds.Count == 0)
        {
            return;
        }

        var maxRoleMenuId = await _dbContext
            .Queryable<SysRoleMenu>()
            .ClearFilter()
            .MaxAsync(x => (long?)x.Id) ?? 0;

        // Menu link ids continue sequentially from the current maximum, one insert per menu.
        foreach (var menuId in matchedMenuIds.Distinct())
        {
            await _dbContext.Insertable(new SysRoleMenu
            {
                Id = ++maxRoleMenuId,
                RoleId = role.Id,
                MenuId = menuId
            }).ExecuteCommandAsync();
        }
    }

    /// <summary>
    /// Walks the remote menu tree depth-first. Arrays recurse into each element, objects contribute
    /// keys and recurse into "children", and other JSON kinds are ignored.
    /// </summary>
    private static void CollectJeecgMenuKeys(JsonElement node, HashSet<string> routeKeys, HashSet<string> permissionCodes)
    {
        if (node.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in node.EnumerateArray())
            {
                CollectJeecgMenuKeys(child, routeKeys, permissionCodes);
            }

            return;
        }

        if (node.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // Path, url, name, component and title are all treated as route keys, so a local menu can
        // match on any of them.
        AddIfString(node, "path", routeKeys);
        AddIfString(node, "url", routeKeys);
        AddIfString(node, "name", routeKeys);
        AddIfString(node, "component", routeKeys);
        AddIfString(node, "title", routeKeys);

        // Permission strings found in the tree are normalized (trimmed, slash-trimmed,
        // lowercased), unlike codeList entries.
        AddIfString(node, "perms", permissionCodes);
        AddIfString(node, "permission", permissionCodes);

        if (node.TryGetProperty("meta", out var metaEl) && metaEl.ValueKind == JsonValueKind.Object)
        {
            // Title and component inside "meta" count as route keys too; "meta.permissionList"
            // adds raw permission codes.
            AddIfString(metaEl, "title", routeKeys);
            AddIfString(metaEl, "component", routeKeys);
            if (metaEl.TryGetProperty("permissionList", out var permissionListEl) && permissionListEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var perm in permissionListEl.EnumerateArray())
                {
                    if (perm.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(perm.GetString()))
                    {
                        permissionCodes.Add(perm.GetString()!);
                    }
                }
            }
        }

        if (node.TryGetProperty("children", out var childrenEl))
        {
            CollectJeecgMenuKeys(childrenEl, routeKeys, permissionCodes);
        }
    }

    /// <summary>
    /// A menu matches when its trimmed Permission is among the codes, or when any of its normalized
    /// path, name, component or title is a route key. Example: menu path "/system/user" and remote
    /// path "/system/user/" both normalize to "system/user".
    /// </summary>
    private static bool IsLocalMenuMatchedByJeecg(SysMenu menu, HashSet<string> routeKeys, HashSet<string> permissionCodes)
    {
        var candidates = new[]
        {
            Normalize(menu.Path),
            Normalize(menu.Name),
            Normalize(menu.Component),
            Normalize(menu.Title)
        };

        if (!string.IsNullOrWhiteSpace(menu.Permission) && permissionCodes.Contains(menu.Permission.Trim()))
        {
            return true;
        }

        return candidates.Any(k => !string.IsNullOrWhiteSpace(k) && routeKeys.Contains(k));
    }

    /// <summary>
    /// Adds the normalized string value when the property exists, is a JSON string and is not
    /// blank.
    /// </summary>
    private static void AddIfString(JsonElement obj, string propertyName, HashSet<string> target)
    {
        if (obj.TryGetProperty(propertyName, out var valueEl) && valueEl.ValueKind == JsonValueKind.String)
        {
            var value = valueEl.GetString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                target.Add(Normalize(value));
            }
        }
    }

    /// <summary>
    /// Example: " /System/User/ " becomes "system/user"; null becomes an empty string.
    /// </summary>
    private static string Normalize(string? value)
    {
        return (value ?? string.Empty).Trim().Trim('/').ToLowerInvariant();
    }

    /// <summary>
    /// GetString throws on JSON kinds other than string and null.
    /// </summary>
    private static string Normalize(JsonElement valueEl)
    {
        return Normalize(valueEl.GetString());
    }

    /// <summary>
    /// Returns the current maximum id plus one, or 1 when the table is empty. Nothing is reserved,
    /// so the value is only meaningful until the next insert.
    /// </summary>
    private async Task<long> TakeNextSysUserIdAsync()
    {
        var maxId = await _dbContext.Queryable<SysUser>().ClearFilter().MaxAsync(x => (long?)x.Id) ?? 0;
        return maxId + 1;
    }

    /// <summary>
    /// Same rule as TakeNextSysUserIdAsync, applied to the role table.
    /// </summary>
    private async Task<long> TakeNextSysRoleIdAsync()
    {
        var maxId = await _dbContext.Queryable<SysRole>().ClearFilter().MaxAsync(x => (long?)x.Id) ?? 0;
        return maxId + 1;
    }

    /// <summary>
    /// Matches the Enable code given as a JSON number or as numeric text; everything else,
    /// including a missing key, gives Disable.
    /// </summary>
    private static StatusEnum ResolveTenantStatus(JsonElement tenantEl)
    {
        if (!tenantEl.TryGetProperty("status", out var statusEl))
        {
            return StatusEnum.Disable;
        }

        if (statusEl.ValueKind == JsonValueKind.Number && statusEl.TryGetInt32(out var statusNum))
        {
            return statusNum == (int)StatusEnum.Enable ? StatusEnum.Enable : StatusEnum.Disable;
        }

        if (statusEl.ValueKind == JsonValueKind.String && int.TryParse(statusEl.GetString(), out var parsedStatus))
        {
            return parsedStatus == (int)StatusEnum.Enable ? StatusEnum.Enable : StatusEnum.Disable;
        }

        return StatusEnum.Disable;
    }

    /// <summary>
    /// Sends the header only when a token exists, so anonymous list paths work with an empty token.
    /// </summary>
    private static void AddJeecgAccessTokenIfPresent(HttpRequestMessage request, string jeecgToken)
    {
        if (!string.IsNullOrWhiteSpace(jeecgToken))
        {
            request.Headers.TryAddWithoutValidation("X-Access-Token", jeecgToken);
        }
    }

    /// <summary>
    /// 记录本批次数据里 createTime/updateTime 的最大值（UTC），供下次 queryUser 的 updatedAfter 使用
    /// </summary>
    private static void AccumulateMaxJeecgSyncCursorUtc(IEnumerable<JsonElement> records, ref DateTime? maxUtc)
    {
        foreach (var userEl in records)
        {
            DateTime? updateTime = null;
            if (userEl.TryGetProperty("updateTime", out var updateTimeEl))
            {
                updateTime = TryParseJeecgRemoteDateTime(updateTimeEl);
            }

            DateTime? createTime;
            if (userEl.TryGetProperty("createTime", out var createTimeEl))
            {
                createTime = TryParseJeecgRemoteDateTime(createTimeEl);
            }
            else
            {
                createTime = null;
            }

            DateTime? latestTime;
            if (updateTime.HasValue && createTime.HasValue)
            {
                latestTime = updateTime.Value >= createTime.Value ? updateTime : createTime;
            }
            else
            {
                latestTime = updateTime.HasValue ? updateTime : createTime;
            }

            if (!latestTime.HasValue)
            {
                continue;
            }

            // Local and Unspecified kinds are both converted as local time by ToUniversalTime;
            // parsed remote times normally carry the Local kind.
            var latestTimeUtc = latestTime.Value.Kind == DateTimeKind.Utc
                ? latestTime.Value
                : latestTime.Value.ToUniversalTime();
            if (!maxUtc.HasValue || latestTimeUtc > maxUtc.Value)
            {
                maxUtc = latestTimeUtc;
            }
        }
    }

    /// <summary>
    /// 处理一批 Jeecg 用户 JSON，落库/更新本地 SysUser（与全量 / 增量共用）
    /// </summary>
    private async Task ProcessJeecgUserRecordsAsync(
        IReadOnlyList<JsonElement> records,
        SysUser templateUser,
        SysUser currentUser,
        long? defaultTenantId,
        bool skipUnchanged)
    {
        foreach (var userEl in records)
        {
            var remoteUser = ParseJeecgUser(userEl);
            if (string.IsNullOrWhiteSpace(remoteUser.Username))
            {
                continue;
            }

            // Matches only by account here, unlike the login path, which also matches by phone.
            var existing = (await _dbContext.Queryable<SysUser>()
                    .ClearFilter()
                    .Where(u => u.Account == remoteUser.Username)
                    .Take(1)
                    .ToListAsync())
                .FirstOrDefault();

            // Example: local JeecgUpdateTime 10:00:00.5 and remote 10:00:01.9 differ by 1.4 s,
            // under 2, so the record is skipped; this only happens when both times are present and
            // skipping is enabled.
            if (skipUnchanged
                && existing != null
                && existing.JeecgUpdateTime.HasValue
                && remoteUser.JeecgSourceUpdateTime.HasValue
                && Math.Abs((existing.JeecgUpdateTime.Value - remoteUser.JeecgSourceUpdateTime.Value).TotalSeconds) < 2)
            {
                continue;
            }

            // Tenant chain: remote tenant, configured default, template user's tenant, current
            // user's tenant, then the fixed literal.
            var mappedTenantId = remoteUser.TenantId
                                 ?? defaultTenantId
                                 ?? templateUser.TenantId
                                 ?? currentUser.TenantId
                                 ?? 1300000000001L;
            // Account type is derived from the tenant alone, so existing users moved out of the
            // default tenant are set back to NormalUser below.
            var mappedAccountType = mappedTenantId == (defaultTenantId ?? 0)
                ? AccountTypeEnum.SysAdmin
                : AccountTypeEnum.NormalUser;

            if (existing == null)
            {
                var createAt = remoteUser.JeecgSourceCreateTime ?? DateTime.Now;
                var newUser = new SysUser
                {
                    Account = remoteUser.Username!,
                    RealName = string.IsNullOrWhiteSpace(remoteUser.RealName)
                        ? remoteUser.Username!
                        : remoteUser.RealName!,
                    NickName = remoteUser.NickName,
                    Password = !string.IsNullOrWhiteSpace(remoteUser.PasswordHex)
                        ? remoteUser.PasswordHex!
                        : CryptogramUtil.Encrypt(Guid.NewGuid().ToString("N")),
                    JeecgPasswordSalt = remoteUser.Salt,
                    Sex = remoteUser.Sex ?? GenderEnum.Secrecy,
                    Birthday = remoteUser.Birthday,
                    Phone = remoteUser.Phone,
                    OfficePhone = remoteUser.OfficePhone,
                    Email = remoteUser.Email,
                    Avatar = remoteUser.Avatar,
                    Address = remoteUser.Address,
                    JobNum = remoteUser.JobNum,
                    IdCardNum = remoteUser.IdCardNum,
                    Remark = remoteUser.Remark,
                    PosTitle = remoteUser.PosTitle,
                    Status = remoteUser.Status ?? StatusEnum.Enable,
                    TenantId = mappedTenantId,
                    AccountType = mappedAccountType,
                    OrgId = templateUser.OrgId,
                    PosId = templateUser.PosId,
                    JeecgUpdateTime = remoteUser.JeecgSourceUpdateTime,
                    JeecgBizUserId = remoteUser.JeecgBizUserId,
                    JeecgOrgCode = remoteUser.OrgCode,
                    JeecgDepartIds = remoteUser.DepartIds,
                    CreateTime = createAt,
                    UpdateTime = DateTime.Now
                };

                // New users get the maximum id plus one here; this path never reuses the remote id
                // as primary key.
                newUser.Id = await TakeNextSysUserIdAsync();
                await _dbContext.Insertable(newUser).ExecuteCommandAsync();
            }
            else
            {
                // Contact fields take remote values even when null, RealName only when non-blank,
                // and Birthday, Sex and Status only when present.
                existing.RealName = string.IsNullOrWhiteSpace(remoteUser.RealName) ? existing.RealName : remoteUser.RealName;
                existing.NickName = remoteUser.NickName;
                existing.Phone = remoteUser.Phone;
                existing.Email = remoteUser.Email;
                existing.Avatar = remoteUser.Avatar;
                existing.Address = remoteUser.Address;
                existing.OfficePhone = remoteUser.OfficePhone;
                existing.JobNum = remoteUser.JobNum;
                existing.IdCardNum = remoteUser.IdCardNum;
                existing.Remark = remoteUser.Remark;
                existing.PosTitle = remoteUser.PosTitle;
                if (remoteUser.Birthday.HasValue) existing.Birthday = remoteUser.Birthday;
                if (remoteUser.Sex.HasValue) existing.Sex = remoteUser.Sex.Value;
                if (remoteUser.Status.HasValue) existing.Status = remoteUser.Status.Value;
                // Tenant and account type are always overwritten with the mapped values, unlike
                // the login path, which only promotes.
                existing.TenantId = mappedTenantId;
                existing.AccountType = mappedAccountType;
                existing.JeecgUpdateTime = remoteUser.JeecgSourceUpdateTime ?? existing.JeecgUpdateTime;
                if (!string.IsNullOrWhiteSpace(remoteUser.JeecgBizUserId))
                {
                    existing.JeecgBizUserId = remoteUser.JeecgBizUserId;
                }

                existing.JeecgOrgCode = remoteUser.OrgCode;
                existing.JeecgDepartIds = remoteUser.DepartIds;
                existing.UpdateTime = DateTime.Now;
                // Password and salt change only when the remote record carries them, so lists
                // without secrets keep the existing hashes.
                if (!string.IsNullOrWhiteSpace(remoteUser.PasswordHex))
                {
                    existing.Password = remoteUser.PasswordHex!;
                }

                if (!string.IsNullOrWhiteSpace(remoteUser.Salt))
                {
                    existing.JeecgPasswordSalt = remoteUser.Salt;
                }

                await _dbContext.Updateable(existing)
                    .UpdateColumns(u => new
                    {
                        u.RealName,
                        u.NickName,
                        u.Phone,
                        u.Email,
                        u.Avatar,
                        u.Address,
                        u.OfficePhone,
                        u.JobNum,
                        u.IdCardNum,
                        u.Remark,
                        u.PosTitle,
                        u.Birthday,
                        u.Sex,
                        u.Status,
                        u.TenantId,
                        u.AccountType,
                        u.JeecgUpdateTime,
                        u.JeecgBizUserId,
                        u.JeecgOrgCode,
                        u.JeecgDepartIds,
                        u.UpdateTime,
                        u.Password,
                        u.JeecgPasswordSalt
                    })
                    .ExecuteCommandAsync();
            }
        }
    }

    /// <summary>
    /// Pulls the remote user list into SysUser and returns (success, rows seen). There are at most
    /// two passes: an incremental first pass from the saved watermark, and a full second pass when
    /// the incremental one returned nothing. Paths containing "scada" and standard list paths page
    /// differently.
    /// </summary>
    private async Task<(bool, int)> SyncAllJeecgUsersAsync(string baseUrl, string jeecgToken, SysUser currentUser, bool allowScadaIncrementalQuery = true)
    {
        // The default path is the standard list endpoint, while the reachability probe defaults to
        // a path containing "scada".
        var userListPath = _configuration.GetValue<string>("JeecgIntegration:UserListPath") ?? "/sys/user/list";
        var templateCandidates = await _dbContext
            .Queryable<SysUser>()
            .ClearFilter()
            .OrderBy(u => u.Id)
            .Take(1)
            .ToListAsync();
        // Falls back to the current user when SysUser is empty, so ProcessJeecgUserRecordsAsync
        // always receives a template.
        var templateUser = templateCandidates.FirstOrDefault() ?? currentUser;
        var defaultTenantId = _configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId");
        var skipUnchanged = _configuration.GetValue<bool>("JeecgIntegration:UserSyncSkipUnchanged", true);
        // 与 Jeecg UserController.queryPageList 对齐：updateTime_begin / updateTime_end（裸参数，非 queryCondition JSON）
        var useTimeQuery = _configuration.GetValue<bool>("JeecgIntegration:UserListUseUpdateTimeQuery", false);
        // Minutes subtracted from the watermark so records updated around the last sync are
        // fetched again; negative values are treated as 0.
        var overlapMinutes = _configuration.GetValue<int>("JeecgIntegration:IncrementalSyncOverlapMinutes", 2);

        var isScadaStylePath = userListPath.Contains("scada", StringComparison.OrdinalIgnoreCase);
        // /sys/user/scada/queryUser 使用 updatedAfter（yyyy-MM-dd HH:mm:ss）做增量
        var scadaUseUpdatedAfter = _configuration.GetValue<bool>("JeecgIntegration:ScadaUseUpdatedAfter", true);
        // Example: a configured size of 0 becomes 1 and 5000 becomes 1000; the default is 500.
        var scadaPageSize = Math.Clamp(_configuration.GetValue<int>("JeecgIntegration:ScadaUserPageSize", 500), 1, 1000);
        var scadaIncludeDetail = _configuration.GetValue<bool>("JeecgIntegration:ScadaUserIncludeDetail", false);

        var stateStore = new JeecgSyncStateStore();
        // The watermark persists through JeecgSyncStateStore between runs, and
        // ResetLocalIdentityDataAsync clears it.
        var syncState = stateStore.Load();

        const int maxPass = 2;
        for (int pass = 0; pass < maxPass; pass++)
        {
            // 仅第一轮按水位增量拉取；登录时 allowScadaIncrementalQuery=false，scada 路径只按 pageNo 全量翻页。
            // 增量无数据时第二轮改为全量拉取。
            var useIncremental = pass == 0
                                 && syncState.LastUserListSyncUtc != null
                                 && ((isScadaStylePath && scadaUseUpdatedAfter && allowScadaIncrementalQuery)
                                     || (!isScadaStylePath && useTimeQuery));
            DateTime? incrementalCursorLocal = null;
            if (useIncremental)
            {
                // Example: watermark 02:00 UTC with 2 minutes overlap gives 01:58 UTC, converted
                // to local time because the remote side expects local "yyyy-MM-dd HH:mm:ss".
                var cursorUtc = syncState.LastUserListSyncUtc!.Value;
                cursorUtc = cursorUtc.AddMinutes(-Math.Max(0, overlapMinutes));
                incrementalCursorLocal = cursorUtc.ToLocalTime();
            }

            var httpOk = true;
            var rowsThisPass = 0;
            DateTime? maxCursorUtcFromData = null;

            if (isScadaStylePath)
            {
                var pageNo = 1;
                while (true)
                {
                    // Page numbers and sizes are formatted with the invariant culture;
                    // includeDetail comes from configuration.
                    var listUrl = $"{baseUrl}{userListPath}?pageNo={pageNo.ToString(CultureInfo.InvariantCulture)}&pageSize={scadaPageSize.ToString(CultureInfo.InvariantCulture)}&includeDetail={(scadaIncludeDetail ? "true" : "false")}";
                    if (incrementalCursorLocal.HasValue)
                    {
                        var afterStr = incrementalCursorLocal.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        listUrl += "&updatedAfter=" + Uri.EscapeDataString(afterStr);
                    }

                    using var req = new HttpRequestMessage(HttpMethod.Get, listUrl);
                    AddJeecgAccessTokenIfPresent(req, jeecgToken);
                    using var resp = await _httpClient.SendAsync(req);
                    // A non-2xx status, success not true, a missing result or an unrecognised
                    // result shape all stop paging and make the call report failure.
                    if (!resp.IsSuccessStatusCode)
                    {
                        httpOk = false;
                        break;
                    }

                    var json = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (!root.TryGetProperty("success", out var successEl) || !successEl.GetBoolean())
                    {
                        httpOk = false;
                        break;
                    }

                    if (!root.TryGetProperty("result", out var resultEl))
                    {
                        httpOk = false;
                        break;
                    }

                    List<JsonElement> records;
                    // The result may be a bare array or a page object with "records"; both shapes
                    // are accepted.
                    if (resultEl.ValueKind == JsonValueKind.Array)
                    {
                        records = resultEl.EnumerateArray().ToList();
                    }
                    else if (resultEl.ValueKind == JsonValueKind.Object && resultEl.TryGetProperty("records", out var recordsEl) && recordsEl.ValueKind == JsonValueKind.Array)
                    {
                        records = recordsEl.EnumerateArray().ToList();
                    }
                    else
                    {
                        httpOk = false;
                        break;
                    }

                    // An empty page ends paging normally; on page 1 it means the pass saw no rows.
                    if (records.Count == 0)
                    {
                        break;
                    }

                    rowsThisPass += records.Count;
                    // The watermark candidate grows from every page before its records are
                    // written.
                    AccumulateMaxJeecgSyncCursorUtc(records, ref maxCursorUtcFromData);

                    await ProcessJeecgUserRecordsAsync(records, templateUser, currentUser, defaultTenantId, skipUnchanged);

                    // Example: page size 500 with 1,120 users gives pages of 500, 500 and 120, and
                    // stops after the short page; exactly 1,000 users cost one extra empty
                    // request.
                    if (records.Count < scadaPageSize)
                    {
                        break;
                    }

                    pageNo++;
                }

                // A failed page returns the rows processed so far and does not save the watermark,
                // so the next run starts from the old cursor.
                if (!httpOk)
                {
                    return (false, rowsThisPass);
                }

                // An incremental pass with no rows moves on to a full second pass.
                if (useIncremental && rowsThisPass == 0)
                {
                    // 无任何增量数据：沿用全量（init）再试一轮
                    continue;
                }

                if (rowsThisPass == 0)
                {
                    // 全量拉取后仍无记录，由调用方提示原因
                    return (false, 0);
                }

                // The watermark becomes the newest create or update time seen in the data, or the
                // current UTC time when no record carried one.
                syncState.LastUserListSyncUtc = maxCursorUtcFromData ?? DateTime.UtcNow;
                stateStore.Save(syncState);
                return (true, rowsThisPass);
            }

            // Standard list endpoints use a fixed page size of 200 and stop using the "total"
            // field.
            var stdPageNo = 1;
            const int stdPageSize = 200;
            while (true)
            {
                var listUrl = $"{baseUrl}{userListPath}?pageNo={stdPageNo}&pageSize={stdPageSize}";
                if (incrementalCursorLocal.HasValue)
                {
                    var beginStr = incrementalCursorLocal.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    // The incremental cursor is sent as updateTime_begin on standard paths.
                    listUrl += "&updateTime_begin=" + Uri.EscapeDataString(beginStr);
                }

                using var req = new HttpRequestMessage(HttpMethod.Get, listUrl);
                AddJeecgAccessTokenIfPresent(req, jeecgToken);
                using var resp = await _httpClient.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    httpOk = false;
                    break;
                }

                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!root.TryGetProperty("success", out var successEl) || !successEl.GetBoolean())
                {
                    httpOk = false;
                    break;
                }

                // Standard endpoints must return a page object with a "records" array; a bare
                // array counts as failure here.
                if (!root.TryGetProperty("result", out var resultEl) || resultEl.ValueKind != JsonValueKind.Object)
                {
                    httpOk = false;
                    break;
                }

                if (!resultEl.TryGetProperty("records", out var recordsEl) || recordsEl.ValueKind != JsonValueKind.Array)
                {
                    httpOk = false;
                    break;
                }

                var records = recordsEl.EnumerateArray().ToList();
                if (records.Count == 0)
                {
                    break;
                }

                rowsThisPass += records.Count;
                await ProcessJeecgUserRecordsAsync(records, templateUser, currentUser, defaultTenantId, skipUnchanged);

                // A missing or non-integral total stays 0, which ends paging after the first page.
                long total = 0;
                if (resultEl.TryGetProperty("total", out var totalEl))
                {
                    if (totalEl.TryGetInt64(out var totalInt64))
                    {
                        total = totalInt64;
                    }
                    else if (totalEl.TryGetInt32(out var totalInt32))
                    {
                        total = totalInt32;
                    }
                }

                // Example: total 450 fetches pages 1 (200 < 450) and 2 (400 < 450), then page 3
                // brings 600 ≥ 450 and stops.
                if (total <= (long)stdPageNo * stdPageSize)
                {
                    break;
                }

                stdPageNo++;
            }

            if (!httpOk)
            {
                return (false, rowsThisPass);
            }

            if (useIncremental && rowsThisPass == 0)
            {
                continue;
            }

            if (rowsThisPass == 0)
            {
                return (false, 0);
            }

            // Standard paths save the current UTC time as watermark rather than a time taken from
            // the data.
            syncState.LastUserListSyncUtc = DateTime.UtcNow;
            stateStore.Save(syncState);
            return (true, rowsThisPass);
        }

        return (false, 0);
    }

    /// <inheritdoc />
    public async Task<(bool, string)> SyncJeecgUsersToLocalFromLoginScreenAsync(CancellationToken cancellationToken = default)
    {
        if (!_configuration.GetValue<bool>("JeecgIntegration:Enabled", false))
        {
            return (false, "未启用 Jeecg 集成（JeecgIntegration:Enabled）。");
        }

        var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl")?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return (false, "未配置 JeecgIntegration:BaseUrl。");
        }

        var userListPath = _configuration.GetValue<string>("JeecgIntegration:UserListPath") ?? string.Empty;
        if (!userListPath.Contains("scada", StringComparison.OrdinalIgnoreCase))
        {
            return (false, "一键同步需使用免登录 SCADA 接口。请将 UserListPath 配置为 /sys/user/scada/queryUser，或先登录后由系统内定时同步。");
        }

        try
        {
            // Cancellation is checked before any request, and cancellation exceptions are rethrown
            // below instead of becoming messages.
            cancellationToken.ThrowIfCancellationRequested();
            var (ok, apiRows, changedRows) = await SyncScadaUsersToJeecgMirrorTableAsync(baseUrl, userListPath, cancellationToken);
            // On failure, a zero row count selects the "no records" explanation; otherwise a
            // generic address or success-flag hint is shown.
            return ok
                ? (true, $"已从 Jeecg 拉取用户并写入本地同构表 jeecg_sys_user（接口累计 {apiRows} 条）。")
                : (false, apiRows == 0
                    ? "同步未完成：接口未返回任何用户记录。请检查 Jeecg queryUser、BaseUrl/UserListPath、网络与白名单；若用 Navicat 查看数据，请打开程序运行目录（如 bin\\Debug\\...\\win-x64）下的 Admin.NET.db，而非仅源码目录下的文件。"
                    : "同步未完成：请检查 Jeecg 地址、网络，或查看接口是否返回 success=true。");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a message carrying the raw exception text.
            return (false, $"同步异常：{ex.Message}");
        }
    }

    /// <summary>
    /// Pages through the remote list without an access token and upserts each page into the mirror
    /// table, collecting ids and usernames as it goes. After the last page it deletes mirror rows
    /// absent from the collected keys. Returns success, rows read and rows written or deleted.
    /// </summary>
    private async Task<(bool ok, int apiRows, int changedRows)> SyncScadaUsersToJeecgMirrorTableAsync(
        string baseUrl, string userListPath, CancellationToken cancellationToken)
    {
        var scadaPageSize = Math.Clamp(_configuration.GetValue<int>("JeecgIntegration:ScadaUserPageSize", 500), 1, 1000);
        var scadaIncludeDetail = _configuration.GetValue<bool>("JeecgIntegration:ScadaUserIncludeDetail", false);
        var pageNo = 1;
        var totalRows = 0;
        var changedRows = 0;
        var remoteIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var remoteUsernames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var listUrl = $"{baseUrl}{userListPath}?pageNo={pageNo.ToString(CultureInfo.InvariantCulture)}&pageSize={scadaPageSize.ToString(CultureInfo.InvariantCulture)}&includeDetail={(scadaIncludeDetail ? "true" : "false")}";
            using var req = new HttpRequestMessage(HttpMethod.Get, listUrl);
            using var resp = await _httpClient.SendAsync(req, cancellationToken);
            if (!resp.IsSuccessStatusCode)
            {
                // Any failed page returns before the deletion step, so a partial pull never
                // removes mirror rows.
                return (false, totalRows, changedRows);
            }

            var json = await resp.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("success", out var successEl) || !successEl.GetBoolean())
            {
                return (false, totalRows, changedRows);
            }

            if (!root.TryGetProperty("result", out var resultEl))
            {
                return (false, totalRows, changedRows);
            }

            List<JsonElement> records;
            if (resultEl.ValueKind == JsonValueKind.Array)
            {
                records = resultEl.EnumerateArray().ToList();
            }
            else if (resultEl.ValueKind == JsonValueKind.Object &&
                     resultEl.TryGetProperty("records", out var recordsEl) &&
                     recordsEl.ValueKind == JsonValueKind.Array)
            {
                records = recordsEl.EnumerateArray().ToList();
            }
            else
            {
                return (false, totalRows, changedRows);
            }

            if (records.Count == 0)
            {
                break;
            }

            CollectRemoteUserKeys(records, remoteIds, remoteUsernames);
            totalRows += records.Count;
            changedRows += await UpsertJeecgMirrorUsersAsync(records);

            long total = 0;
            // "total" is read only from a page object; bare-array results rely on the short-page
            // rule.
            if (resultEl.ValueKind == JsonValueKind.Object && resultEl.TryGetProperty("total", out var totalEl))
            {
                if (totalEl.TryGetInt64(out var totalInt64))
                {
                    total = totalInt64;
                }
                else if (totalEl.TryGetInt32(out var totalInt32))
                {
                    total = totalInt32;
                }
            }

            // Example: total 1,200 with size 500 stops after page 3 (1,500 ≥ 1,200). Without a
            // total, a page shorter than 500 ends the loop.
            if (total > 0)
            {
                if (total <= (long)pageNo * scadaPageSize)
                {
                    break;
                }
            }
            else if (records.Count < scadaPageSize)
            {
                break;
            }

            pageNo++;
        }

        // Deletions count toward changedRows, so a sync that only removes rows still reports
        // changes.
        var deletedRows = await DeleteMissingJeecgMirrorUsersAsync(remoteIds, remoteUsernames);
        changedRows += deletedRows;
        return (true, totalRows, changedRows);
    }

    /// <summary>
    /// Ids are taken as strings: string ids as given, numeric ids as raw JSON text, and any other
    /// kind is ignored.
    /// </summary>
    private static void CollectRemoteUserKeys(IReadOnlyList<JsonElement> records, ISet<string> remoteIds, ISet<string> remoteUsernames)
    {
        foreach (var userEl in records)
        {
            if (userEl.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (userEl.TryGetProperty("id", out var idEl))
            {
                var remoteId = idEl.ValueKind switch
                {
                    JsonValueKind.String => idEl.GetString(),
                    JsonValueKind.Number => idEl.GetRawText(),
                    _ => null
                };
                if (!string.IsNullOrWhiteSpace(remoteId))
                {
                    remoteIds.Add(remoteId);
                }
            }

            if (userEl.TryGetProperty("username", out var usernameEl) && usernameEl.ValueKind == JsonValueKind.String)
            {
                var username = usernameEl.GetString();
                if (!string.IsNullOrWhiteSpace(username))
                {
                    remoteUsernames.Add(username);
                }
            }
        }
    }

    /// <summary>
    /// Example: remote keys {id "1", username "op"} remove mirror row ("2", "ops") but keep ("3",
    /// "op"), because a row survives when either its id or its username is still remote; rows with
    /// a blank id are never removed.
    /// </summary>
    private async Task<int> DeleteMissingJeecgMirrorUsersAsync(ISet<string> remoteIds, ISet<string> remoteUsernames)
    {
        var mirrorRows = await _dbContext.Queryable<JeecgSysUser>()
            .ClearFilter()
            .Select(x => new { x.Id, x.Username })
            .ToListAsync();

        if (mirrorRows.Count == 0)
        {
            return 0;
        }

        var removeIds = mirrorRows
            .Where(x => !string.IsNullOrWhiteSpace(x.Id)
                        && !remoteIds.Contains(x.Id!)
                        && (string.IsNullOrWhiteSpace(x.Username) || !remoteUsernames.Contains(x.Username!)))
            .Select(x => x.Id!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (removeIds.Count == 0)
        {
            return 0;
        }

        // One IN-list delete for all stale ids; the affected row count is logged and returned.
        var deleted = await _dbContext.Deleteable<JeecgSysUser>().In(it => it.Id, removeIds).ExecuteCommandAsync();
        _logger.Information($"Jeecg镜像删除同步: 表=jeecg_sys_user, 删除行数={deleted}");
        return deleted;
    }

    /// <summary>
    /// Inserts or updates one mirror row per record with a username and counts rows actually
    /// written. Example id resolution: numeric id 77 gives "77"; with no id at all the username
    /// becomes the row id.
    /// </summary>
    private async Task<int> UpsertJeecgMirrorUsersAsync(IReadOnlyList<JsonElement> records)
    {
        var changed = 0;
        foreach (var userEl in records)
        {
            var remoteUser = ParseJeecgUser(userEl);
            if (string.IsNullOrWhiteSpace(remoteUser.Username))
            {
                continue;
            }

            var remoteId = remoteUser.JeecgBizUserId;
            if (string.IsNullOrWhiteSpace(remoteId) && userEl.TryGetProperty("id", out var idEl))
            {
                if (idEl.ValueKind == JsonValueKind.String)
                {
                    remoteId = idEl.GetString();
                }
                else if (idEl.ValueKind == JsonValueKind.Number)
                {
                    remoteId = idEl.GetRawText();
                }
            }
            remoteId ??= remoteUser.Username;

            // 按主键或账号查找已有镜像行
            var existingRows = await _dbContext.Queryable<JeecgSysUser>()
                .ClearFilter()
                .Where(x => x.Id == remoteId || x.Username == remoteUser.Username)
                .Take(1)
                .ToListAsync();
            var existingRow = existingRows.FirstOrDefault();
            var isUpdate = existingRow != null;
            var oldUsername = existingRow?.Username;
            var oldRealname = existingRow?.Realname;
            var oldPhone = existingRow?.Phone;
            var oldUpdateTime = existingRow?.UpdateTime?.ToString("yyyy-MM-dd HH:mm:ss");
            // New rows take the resolved id; existing rows keep their stored id even if the remote
            // id differs.
            var mirror = existingRow ?? new JeecgSysUser { Id = remoteId! };

            // Core columns always take remote values, including nulls, while the optional fields
            // below keep their old value when their key is absent.
            mirror.Username = remoteUser.Username;
            mirror.Realname = remoteUser.RealName;
            mirror.Password = remoteUser.PasswordHex;
            mirror.Salt = remoteUser.Salt;
            mirror.Birthday = remoteUser.Birthday;
            mirror.Sex = remoteUser.Sex == null ? null : (int)remoteUser.Sex.Value;
            mirror.Email = remoteUser.Email;
            mirror.Phone = remoteUser.Phone;
            mirror.OrgCode = remoteUser.OrgCode;
            mirror.LoginTenantId = remoteUser.TenantId == null ? null : (int)remoteUser.TenantId.Value;
            mirror.Status = remoteUser.Status == null ? null : (int)remoteUser.Status.Value;
            mirror.WorkNo = remoteUser.JobNum;
            mirror.Telephone = remoteUser.OfficePhone;
            mirror.CreateTime = remoteUser.JeecgSourceCreateTime;
            mirror.UpdateTime = remoteUser.JeecgSourceUpdateTime;
            mirror.DepartIds = remoteUser.DepartIds;
            // GetString and TryGetInt32 here throw on unexpected JSON kinds, which aborts the sync
            // for the caller.
            mirror.ClientId = userEl.TryGetProperty("clientId", out var clientIdEl) ? clientIdEl.GetString() : mirror.ClientId;
            mirror.BpmStatus = userEl.TryGetProperty("bpmStatus", out var bpmStatusEl) ? bpmStatusEl.GetString() : mirror.BpmStatus;
            mirror.Sign = userEl.TryGetProperty("sign", out var signEl) ? signEl.GetString() : mirror.Sign;
            mirror.SignEnable = userEl.TryGetProperty("signEnable", out var signEnableEl) && signEnableEl.ValueKind == JsonValueKind.Number && signEnableEl.TryGetInt32(out var signEnableVal) ? signEnableVal : mirror.SignEnable;
            mirror.MainDepPostId = userEl.TryGetProperty("mainDepPostId", out var mainDepPostIdEl) ? mainDepPostIdEl.GetString() : mirror.MainDepPostId;
            mirror.PositionType = userEl.TryGetProperty("positionType", out var positionTypeEl) ? positionTypeEl.GetString() : mirror.PositionType;
            mirror.LastPwdUpdateTime = userEl.TryGetProperty("lastPwdUpdateTime", out var lastPwdUpdateTimeEl) ? TryParseJeecgRemoteDateTime(lastPwdUpdateTimeEl) : mirror.LastPwdUpdateTime;
            mirror.Sort = userEl.TryGetProperty("sort", out var sortEl) && sortEl.ValueKind == JsonValueKind.Number && sortEl.TryGetInt32(out var sortVal) ? sortVal : mirror.Sort;
            mirror.IzHideContact = userEl.TryGetProperty("izHideContact", out var izHideContactEl) ? izHideContactEl.GetString() : mirror.IzHideContact;

            var newUsername = mirror.Username;
            var newRealname = mirror.Realname;
            var newPhone = mirror.Phone;
            var newUpdateTime = mirror.UpdateTime?.ToString("yyyy-MM-dd HH:mm:ss");
            // Only username, real name, phone and update time are compared. A record differing
            // only in other columns, such as password or status, with an unchanged update time is
            // not written.
            var hasRowDiff = !isUpdate
                             || !string.Equals(oldUsername, newUsername, StringComparison.Ordinal)
                             || !string.Equals(oldRealname, newRealname, StringComparison.Ordinal)
                             || !string.Equals(oldPhone, newPhone, StringComparison.Ordinal)
                             || !string.Equals(oldUpdateTime, newUpdateTime, StringComparison.Ordinal);

            if (!hasRowDiff)
            {
                continue;
            }

            if (isUpdate)
            {
                // Updates write the whole mirror row, not just the compared columns.
                await _dbContext.Updateable(mirror).ExecuteCommandAsync();
            }
            else
            {
                await _dbContext.Insertable(mirror).ExecuteCommandAsync();
            }

            changed++;
            // Each write logs old and new values of the compared fields, with "<null>" for blank
            // values.
            _logger.Information($"Jeecg镜像写库明细[{(isUpdate ? "UPDATE" : "INSERT")}] 表=jeecg_sys_user, " +
                                $"账号: {ToLogValue(oldUsername)} -> {ToLogValue(newUsername)}, " +
                                $"姓名: {ToLogValue(oldRealname)} -> {ToLogValue(newRealname)}, " +
                                $"手机: {ToLogValue(oldPhone)} -> {ToLogValue(newPhone)}, " +
                                $"更新时间: {ToLogValue(oldUpdateTime)} -> {ToLogValue(newUpdateTime)}");
        }

        return changed;
    }

    private static string ToLogValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "<null>" : value;
    }

    /// <inheritdoc />
    public async Task<bool> TryBackgroundSyncJeecgUsersAsync(CancellationToken cancellationToken = default)
    {
        if (!_configuration.GetValue<bool>("JeecgIntegration:Enabled", false))
        {
            return false;
        }

        if (!_configuration.GetValue<bool>("JeecgIntegration:SyncAllUsersOnJeecgLogin", false))
        {
            return false;
        }

        var userListPath = _configuration.GetValue<string>("JeecgIntegration:UserListPath") ?? string.Empty;
        var isScadaUserPath = userListPath.Contains("scada", StringComparison.OrdinalIgnoreCase);

        // With no current user, only list paths containing "scada" can continue, because the other
        // endpoints need a token.
        var user = _currentUser;
        // 免登录 scada 路径支持无会话缓存、仅靠接口拉取
        if (user == null && !isScadaUserPath)
        {
            return false;
        }

        // The token is the one LoginByJeecgAsync cached for eight hours under the user id; once it
        // expires, non-scada syncs stop.
        var token = user == null
            ? string.Empty
            : _sysCacheService.Get<string>($"jeecg:token:{user.Id}");
        if (string.IsNullOrWhiteSpace(token) && !isScadaUserPath)
        {
            return false;
        }

        var baseUrl = _configuration
            .GetValue<string>("JeecgIntegration:BaseUrl")
            ?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return false;
        }

        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            (bool ok, int rows, int changedRows) result;
            if (isScadaUserPath)
            {
                result = await SyncScadaUsersToJeecgMirrorTableAsync(baseUrl, userListPath, cancellationToken);
            }
            else
            {
                var standardResult = await SyncAllJeecgUsersAsync(baseUrl, token ?? string.Empty, user, allowScadaIncrementalQuery: true);
                // The standard sync reports no separate change count, so rows read stand in for
                // rows changed.
                result = (standardResult.Item1, standardResult.Item2, standardResult.Item2);
            }

            var (ok, rows, changedRows) = result;
            // Subscribers are notified only after a successful sync that reported changes; the
            // payload is the number of rows read.
            if (ok && changedRows > 0)
            {
                _eventAggregator.GetEvent<VELVERO.Admin.Core.SysUserEvents.JeecgMirrorUsersSyncedEvent>().Publish(rows);
            }

            return ok;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Jeecg <c>sys_user.id</c> 为 MyBatis-Plus 雪花 <c>Long</c>。
    /// 容错：字符串形式、JSON Number 超过 53 位时可能无法用 double 精确解析（极端返回 null，改用内部主键分配）。
    /// </summary>
    private static long? TryParseJeecgSnowflakeUserIdFromJson(JsonElement idEl)
    {
        switch (idEl.ValueKind)
        {
            case JsonValueKind.Number:
                if (idEl.TryGetInt64(out var asLong) && asLong > 0)
                {
                    return asLong;
                }

                var raw = idEl.GetRawText();
                if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0)
                {
                    return parsed;
                }

                return null;
            case JsonValueKind.String:
                if (long.TryParse(idEl.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0)
                {
                    return id;
                }

                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// 将已建档的本地 sys_user.id 改成与 Jeecg 一致（含各张引用表）。失败时回滚事务并抛出异常，仅 SQLite 语法。
    /// </summary>
    private async Task TryMigrateSysUserPrimaryKeyToJeecgIdAsync(long oldId, long newId)
    {
        if (oldId == newId)
        {
            return;
        }

        await _dbContext.Ado.BeginTranAsync();
        try
        {
            await _dbContext.Ado.ExecuteCommandAsync("PRAGMA foreign_keys = OFF");
            // Only these tables and columns are rewritten; any other table referring to
            // sys_user.id keeps the old value.
            var fkUpdates = new (string Table, string Column)[]
            {
                ("sys_user_role", "user_id"),
                ("sys_user_menu", "user_id"),
                ("sys_user_ext_org", "user_id"),
                ("sys_user_ldap", "user_id"),
                ("sys_user_config_data", "user_id"),
                ("sys_online_user", "user_id"),
                ("sys_notice_user", "user_id"),
                ("sys_schedule", "user_id"),
                ("sys_tenant", "user_id"),
            };
            foreach (var (table, column) in fkUpdates)
            {
                await _dbContext.Ado.ExecuteCommandAsync(
                    $"UPDATE {table} SET {column} = @newId WHERE {column} = @oldId",
                    new { newId, oldId });
            }

            await _dbContext.Ado.ExecuteCommandAsync("UPDATE sys_user SET id = @newId WHERE id = @oldId", new { newId, oldId });

            await _dbContext.Ado.ExecuteCommandAsync("PRAGMA foreign_keys = ON");
            await _dbContext.Ado.CommitTranAsync();
        }
        catch
        {
            await _dbContext.Ado.RollbackTranAsync();
            try
            {
                await _dbContext.Ado.ExecuteCommandAsync("PRAGMA foreign_keys = ON");
            }
            catch
            {
                // ignore
            }

            throw;
        }
    }

    /// <summary>
    /// 解析 Jeecg 返回的时间（yyyy-MM-dd HH:mm:ss 等）
    /// </summary>
    private static DateTime? TryParseJeecgRemoteDateTime(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.String)
        {
            if (DateTime.TryParse(el.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
            {
                return parsed;
            }

            if (DateTime.TryParse(el.GetString(), CultureInfo.GetCultureInfo("zh-CN"), DateTimeStyles.AssumeLocal, out parsed))
            {
                return parsed;
            }

            return null;
        }

        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var epochValue))
        {
            if (epochValue > 1_000_000_000_000L)
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(epochValue).LocalDateTime;
            }

            if (epochValue > 1_000_000_000L)
            {
                return DateTimeOffset.FromUnixTimeSeconds(epochValue).LocalDateTime;
            }
        }

        return null;
    }

    /// <summary>
    /// 解析 Jeecg 返回的用户对象
    /// </summary>
    private static JeecgUserProfile ParseJeecgUser(JsonElement userInfoEl)
    {
        var profile = new JeecgUserProfile();
        if (userInfoEl.ValueKind != JsonValueKind.Object)
        {
            return profile;
        }

        if (userInfoEl.TryGetProperty("username", out var usernameEl)) profile.Username = usernameEl.GetString();
        // "account" is used only when "username" is missing or blank, and only when it is a JSON
        // string.
        if (string.IsNullOrWhiteSpace(profile.Username) && userInfoEl.TryGetProperty("account", out var accountEl))
        {
            profile.Username = accountEl.ValueKind == JsonValueKind.String ? accountEl.GetString() : null;
        }

        if (userInfoEl.TryGetProperty("realname", out var realnameEl)) profile.RealName = realnameEl.GetString();
        if (userInfoEl.TryGetProperty("nickname", out var nicknameEl)) profile.NickName = nicknameEl.GetString();
        if (userInfoEl.TryGetProperty("phone", out var phoneEl)) profile.Phone = phoneEl.GetString();
        if (userInfoEl.TryGetProperty("email", out var emailEl)) profile.Email = emailEl.GetString();
        if (userInfoEl.TryGetProperty("avatar", out var avatarEl)) profile.Avatar = avatarEl.GetString();
        if (userInfoEl.TryGetProperty("address", out var addressEl)) profile.Address = addressEl.GetString();
        if (userInfoEl.TryGetProperty("telephone", out var telephoneEl)) profile.OfficePhone = telephoneEl.GetString();
        if (userInfoEl.TryGetProperty("workNo", out var workNoEl)) profile.JobNum = workNoEl.GetString();
        if (userInfoEl.TryGetProperty("idCard", out var idCardEl)) profile.IdCardNum = idCardEl.GetString();
        if (userInfoEl.TryGetProperty("description", out var descriptionEl)) profile.Remark = descriptionEl.GetString();

        if (userInfoEl.TryGetProperty("birthday", out var birthdayEl)
            && birthdayEl.ValueKind == JsonValueKind.String
            && DateTime.TryParse(birthdayEl.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var birthday))
        {
            profile.Birthday = birthday;
        }

        if (userInfoEl.TryGetProperty("sex", out var sexEl))
        {
            profile.Sex = ResolveUserSex(sexEl);
        }

        if (userInfoEl.TryGetProperty("status", out var statusEl))
        {
            profile.Status = ResolveUserStatus(statusEl);
        }

        if (TryResolveTenantId(userInfoEl, out var tenantId))
        {
            profile.TenantId = tenantId;
        }

        if (userInfoEl.TryGetProperty("updateTime", out var updateTimeEl))
        {
            profile.JeecgSourceUpdateTime = TryParseJeecgRemoteDateTime(updateTimeEl);
        }

        if (userInfoEl.TryGetProperty("createTime", out var createTimeEl))
        {
            profile.JeecgSourceCreateTime = TryParseJeecgRemoteDateTime(createTimeEl);
        }

        // Numeric ids that fit a long are reformatted invariantly; other numbers and strings keep
        // their text, capped at 64 characters.
        if (userInfoEl.TryGetProperty("id", out var uidEl))
        {
            profile.JeecgBizUserId = uidEl.ValueKind switch
            {
                JsonValueKind.String => TruncateJeecgSyncField(uidEl.GetString(), 64),
                JsonValueKind.Number => uidEl.TryGetInt64(out var numericId)
                    ? numericId.ToString(CultureInfo.InvariantCulture)
                    : TruncateJeecgSyncField(uidEl.GetRawText(), 64),
                _ => profile.JeecgBizUserId
            };
        }

        if (userInfoEl.TryGetProperty("orgCode", out var orgEl) && orgEl.ValueKind == JsonValueKind.String)
        {
            profile.OrgCode = TruncateJeecgSyncField(orgEl.GetString(), 64);
        }

        if (userInfoEl.TryGetProperty("departIds", out var deptEl) && deptEl.ValueKind == JsonValueKind.String)
        {
            profile.DepartIds = TruncateJeecgSyncField(deptEl.GetString(), 512);
        }

        if (userInfoEl.TryGetProperty("post", out var postEl) && postEl.ValueKind == JsonValueKind.String)
        {
            profile.PosTitle = TruncateJeecgSyncField(postEl.GetString(), 32);
        }

        if (userInfoEl.TryGetProperty("password", out var pwdEl) && pwdEl.ValueKind == JsonValueKind.String)
        {
            profile.PasswordHex = TruncateJeecgSyncField(pwdEl.GetString(), 512);
        }

        if (userInfoEl.TryGetProperty("salt", out var saltEl) && saltEl.ValueKind == JsonValueKind.String)
        {
            profile.Salt = TruncateJeecgSyncField(saltEl.GetString(), 64);
        }

        return profile;
    }

    /// <summary>
    /// Example: ("abcdef", 4) gives "abcd". Null, empty or non-positive limits return the input
    /// unchanged.
    /// </summary>
    private static string? TruncateJeecgSyncField(string? value, int maxLen)
    {
        if (string.IsNullOrEmpty(value) || maxLen <= 0)
        {
            return value;
        }

        return value.Length <= maxLen ? value : value[..maxLen];
    }

    /// <summary>
    /// 兼容 Jeecg 不同版本返回的租户字段
    /// </summary>
    private static bool TryResolveTenantId(JsonElement userInfoEl, out long tenantId)
    {
        tenantId = 0;
        if (userInfoEl.TryGetProperty("loginTenantId", out var loginTenantIdEl))
        {
            if (loginTenantIdEl.ValueKind == JsonValueKind.Number && loginTenantIdEl.TryGetInt64(out tenantId) && tenantId > 0)
            {
                return true;
            }

            if (loginTenantIdEl.ValueKind == JsonValueKind.String
                && long.TryParse(loginTenantIdEl.GetString(), out tenantId)
                && tenantId > 0)
            {
                return true;
            }
        }

        if (userInfoEl.TryGetProperty("tenantList", out var tenantListEl) && tenantListEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var tenant in tenantListEl.EnumerateArray())
            {
                if (!tenant.TryGetProperty("tenantUserId", out var tenantUserIdEl))
                {
                    continue;
                }

                if (tenantUserIdEl.ValueKind == JsonValueKind.Number
                    && tenantUserIdEl.TryGetInt64(out tenantId)
                    && tenantId > 0)
                {
                    return true;
                }

                if (tenantUserIdEl.ValueKind == JsonValueKind.String
                    && long.TryParse(tenantUserIdEl.GetString(), out tenantId)
                    && tenantId > 0)
                {
                    return true;
                }
            }
        }

        if (userInfoEl.TryGetProperty("relTenantIds", out var relTenantIdsEl)
            && relTenantIdsEl.ValueKind == JsonValueKind.String)
        {
            var tenantIds = relTenantIdsEl.GetString()?
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            var firstTenantId = tenantIds?.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstTenantId)
                && long.TryParse(firstTenantId, out tenantId)
                && tenantId > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 解析性别字段
    /// </summary>
    private static GenderEnum ResolveUserSex(JsonElement sexEl)
    {
        if (sexEl.ValueKind == JsonValueKind.Number && sexEl.TryGetInt32(out var sexNum))
        {
            return sexNum switch
            {
                1 => GenderEnum.Male,
                2 => GenderEnum.Female,
                _ => GenderEnum.Secrecy
            };
        }

        if (sexEl.ValueKind == JsonValueKind.String && int.TryParse(sexEl.GetString(), out var parsedSex))
        {
            return parsedSex switch
            {
                1 => GenderEnum.Male,
                2 => GenderEnum.Female,
                _ => GenderEnum.Secrecy
            };
        }

        return GenderEnum.Secrecy;
    }

    /// <summary>
    /// 解析状态字段
    /// </summary>
    private static StatusEnum ResolveUserStatus(JsonElement statusEl)
    {
        if (statusEl.ValueKind == JsonValueKind.Number && statusEl.TryGetInt32(out var statusNum))
        {
            return statusNum == (int)StatusEnum.Enable ? StatusEnum.Enable : StatusEnum.Disable;
        }

        if (statusEl.ValueKind == JsonValueKind.String && int.TryParse(statusEl.GetString(), out var parsedStatus))
        {
            return parsedStatus == (int)StatusEnum.Enable ? StatusEnum.Enable : StatusEnum.Disable;
        }

        return StatusEnum.Disable;
    }

    /// <summary>
    /// 转换为用户友好的错误提示
    /// </summary>
    private static string ToFriendlyJeecgErrorMessage(string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(errorMessage))
        {
            return "未知错误，请检查Jeecg服务与网络连接";
        }

        var message = errorMessage.Trim();

        if (message.Contains("The requested operation requires an element of type 'Number', but the target element has type 'Null'", StringComparison.OrdinalIgnoreCase))
        {
            return "后台返回的数据格式不正确：需要数字字段但返回了空值（null）";
        }

        if (message.Contains("No such host is known", StringComparison.OrdinalIgnoreCase))
        {
            return "无法连接Jeecg服务，请检查后端地址或网络";
        }

        if (message.Contains("Connection refused", StringComparison.OrdinalIgnoreCase)
            || message.Contains("积极拒绝", StringComparison.OrdinalIgnoreCase)
            || message.Contains("拒绝连接", StringComparison.OrdinalIgnoreCase))
        {
            return "Jeecg服务拒绝连接，请确认后端服务已启动";
        }

        if (message.Contains("timed out", StringComparison.OrdinalIgnoreCase))
        {
            return "请求Jeecg超时，请检查网络或后端响应";
        }

        return message;
    }
    
    /// <inheritdoc/>
    public bool VerifyPassword(string password, string keyPasswordErrorTimes, int passwordErrorTimes, SysUser user)
    {
        if (!string.IsNullOrWhiteSpace(user.JeecgPasswordSalt))
        {
            if (JeecgPasswordUtil.Verify(user.Account, password, user.JeecgPasswordSalt!, user.Password, Encoding.UTF8))
            {
                return true;
            }

            if (Encoding.Default.CodePage != Encoding.UTF8.CodePage
                && JeecgPasswordUtil.Verify(user.Account, password, user.JeecgPasswordSalt!, user.Password, Encoding.Default))
            {
                return true;
            }

            _sysCacheService.Set(keyPasswordErrorTimes, ++passwordErrorTimes, TimeSpan.FromMinutes(30));
            return false;
        }

        // In MD5 mode the stored value is a hash, so the input is hashed and compared.
        if (CryptogramUtil.CryptoType == CryptogramEnum.MD5.ToString())
        {
            if (user.Password.Equals(CryptogramUtil.Encrypt(password))) return true;
        }
        else
        {
            // In other modes the stored value is decrypted and compared with the input.
            if (CryptogramUtil.Decrypt(user.Password).Equals(password)) return true;
        }

        _sysCacheService.Set(keyPasswordErrorTimes, ++passwordErrorTimes, TimeSpan.FromMinutes(30));
        return false;
    }

    /// <inheritdoc/>
    public async Task<bool> IsAuthenticatedAsync()
    {
        await Task.Delay(50); // 模拟认证检查
        return _currentUser != null;
    }

    /// <summary>
    /// Token lifetime in minutes from system config; zero or less gives 30.
    /// </summary>
    private async Task<int> getSysTokenExpireAsync()
    {
        var expireMinutes = await _sysConfigService.GetConfigValue<int>("sys_token_expire");
        return expireMinutes > 0 ? expireMinutes : 30;
    }

    /// <summary>
    /// Minutes of remaining lifetime below which RefreshToken(accessToken) extends a token; zero or
    /// less gives 20.
    /// </summary>
    private async Task<int> getSysTokenIdleExtendMinutesAsync()
    {
        var idleExtendMinutes = await _sysConfigService.GetConfigValue<int>("sys_token_idle_extend_minutes");
        return idleExtendMinutes > 0 ? idleExtendMinutes : 20;
    }

    private async Task<bool> getSysTokenNeverExpireAsync()
    {
        return await _sysConfigService.GetConfigValue<bool>("sys_token_never_expire");
    }

    /// <summary>
    /// Issues random access and refresh tokens and stores the user context under the access token.
    /// The expiry is now plus the configured minutes, or DateTime.MaxValue when tokens never
    /// expire. user.TenantId must have a value.
    /// </summary>
    private async Task<UserToken> GenerateToken(SysUser user)
    {
        var accessToken  = GenerateSecureToken(32);
        var refreshToken = GenerateSecureToken(32);
        var neverExpire  = await getSysTokenNeverExpireAsync();
        var refreshExpires = await getSysTokenExpireAsync();
        var refreshExpiration = neverExpire ? DateTime.MaxValue : DateTime.Now.AddMinutes(refreshExpires);

        _tokenStore[accessToken] = new UserContext
        {
            UserId        = user.Id,
            IsSuperAdmin  = user.AccountType == AccountTypeEnum.SuperAdmin,
            Account       = user.Account,
            AccountType   = user.AccountType,
            OrgId         = user.OrgId,
            RealName      = user.RealName,
            TenantId      = user.TenantId.Value,
            Token         = new UserToken
            {
                RefreshToken   = refreshToken,
                RefreshExpires = refreshExpiration
            }
        };

        return new UserToken
        {
            AccessToken    = accessToken,
            RefreshToken   = refreshToken,
            RefreshExpires = refreshExpiration
        };
    }

    /// <summary>
    /// Returns Base64 of cryptographically random bytes; 32 bytes give a 44-character string.
    /// </summary>
    private string GenerateSecureToken(int length)
    {
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[length];
        rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Blocks on the async config read. In never-expire mode a token is valid while it is stored;
    /// otherwise its expiry must not have passed.
    /// </summary>
    public bool ValidateToken(string accessToken)
    {
        if (string.IsNullOrEmpty(accessToken)) return false;

        if (getSysTokenNeverExpireAsync().GetAwaiter().GetResult())
            return _tokenStore.ContainsKey(accessToken);

        return _tokenStore.TryGetValue(accessToken, out var tokenInfo)
               && tokenInfo.Token.RefreshExpires >= DateTime.Now;
    }

    /// <summary>
    /// Sliding expiry. Example: lifetime 30 and idle window 20: a token with 15 minutes left is
    /// reset to now plus 30; one with 25 minutes left stays as it is. The stored token object is
    /// changed in place.
    /// </summary>
    public async Task RefreshToken(string accessToken)
    {
        if (string.IsNullOrEmpty(accessToken)) return;
        if (await getSysTokenNeverExpireAsync()) return;

        if (_tokenStore.TryGetValue(accessToken, out var tokenInfo))
        {
            var idleMin = await getSysTokenIdleExtendMinutesAsync();
            var idleSpan = TimeSpan.FromMinutes(idleMin);
            if (tokenInfo.Token.RefreshExpires - DateTime.Now <= idleSpan)
            {
                var refreshExpires = await getSysTokenExpireAsync();
                tokenInfo.Token.RefreshExpires = DateTime.Now.AddMinutes(refreshExpires);
            }
        }
    }

    /// <summary>
    /// Rotates a token pair. The access token must exist, the refresh token must match, and the
    /// pair must not be expired; the user is re-read from the database, so a deleted user cannot
    /// refresh.
    /// </summary>
    public async Task<RefreshTokenResult> RefreshToken(string accessToken, string refreshToken)
    {
        if (!_tokenStore.TryGetValue(accessToken, out var tokenInfo) ||
            tokenInfo.Token.RefreshToken != refreshToken ||
            tokenInfo.Token.RefreshExpires < DateTime.Now)
        {
            return new RefreshTokenResult { Success = false };
        }

        // 防止刷新 Token 时，用户被删除
        var user = await _dbContext.Queryable<SysUser>().Where(u => u.Id == tokenInfo.UserId).FirstAsync();
        if (user == null) return new RefreshTokenResult { Success = false };

        // 生成新 Token
        var newToken = GenerateSecureToken(32);
        var newRefreshToken = GenerateSecureToken(32);

        // 删除旧 Token
        _tokenStore.TryRemove(accessToken, out _);

        // 保存新 Token
        var refreshExpires = await getSysTokenExpireAsync();
        var neverExpireRefresh = await getSysTokenNeverExpireAsync();
        // The new context is built from the current database row, so role, organisation and tenant
        // changes take effect on refresh.
        _tokenStore[newToken] = new UserContext
        {
            UserId        = user.Id,
            IsSuperAdmin  = user.AccountType == AccountTypeEnum.SuperAdmin,
            Account       = user.Account,
            AccountType   = user.AccountType,
            OrgId         = user.OrgId,
            RealName      = user.RealName,
            TenantId      = user.TenantId.Value,
            Token         = new UserToken
            {
                RefreshToken   = newRefreshToken,
                RefreshExpires = neverExpireRefresh ? DateTime.MaxValue : DateTime.Now.AddMinutes(refreshExpires)
            }
        };

        return new RefreshTokenResult
        {
            Success = true,
            AccessToken = newToken,
            RefreshToken = newRefreshToken
        };
    }
    
    /// <inheritdoc/>
    public void Logout()
    {
        if (_currentUser != null)
        {
            var userTokens = _tokenStore
                .Where(kvp => kvp.Value.UserId == _currentUser.Id)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var token in userTokens)
            {
                _tokenStore.TryRemove(token, out _);
            }
        }

        VELVERO.Admin.Core.Session.AppSession.CurrentUser = null;
        _currentUser = null;
        UserChanged?.Invoke(this, null);
    }

    /// <summary>
    /// Records login IP, time and device after a fixed two-second delay, writing only those three
    /// columns so other user fields are left alone.
    /// </summary>
    public async Task UpdateUserLoginInfoAsync(SysUser user)
    {
        // 模拟异步操作
        await Task.Delay(2000);

        // 获取用户的公网IP地址
        user.LastLoginIp = await DeviceInfoUtil.GetPublicIpAddressAsync();
        user.LastLoginTime = DateTime.Now;

        // 获取系统信息
        user.LastLoginDevice = DeviceInfoUtil.GetOsVersion();

        await _dbContext.Updateable(user)
            .UpdateColumns(u => new
            {
                u.LastLoginIp,
                u.LastLoginTime,
                u.LastLoginDevice,
            })
            .ExecuteCommandAsync();
    }
}
