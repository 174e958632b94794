/*
 * Drives the login window: it holds the credentials being entered, runs login and a one-off user
 * sync from the platform, and shows whether the platform's user-list endpoint answers. Both
 * long-running commands share one gate: neither can run while IsLoading or IsSyncingJeecgUsers is
 * true, and changes to either flag re-raise CanExecuteChanged and the dependent display
 * properties. The constructor starts a background probe loop that polls on a shared HttpClient
 * until its token is cancelled, which happens on a successful login. On success the session and
 * user context are set, the main window is resolved and shown, and the login window closes.
 */
using Microsoft.Extensions.Configuration;
using Prism.Commands;
using Prism.Dialogs;
using Prism.Ioc;
using Prism.Navigation.Regions;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using VELVERO.Admin.Core.Helper;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.FluentValidation;
using VELVERO.Admin.Services;
using VELVERO.Admin.Services.Service.Auth;
using VELVERO.Admin.Services.Service.Jeecg;
using VELVERO.Admin.Views;

namespace VELVERO.Admin.ViewModels;

public class LoginWindowViewModel : BaseViewModel
{
	private readonly ISysAuthService _authService;
	private readonly IDialogService _dialogService;
	private readonly IJeecgLoginLogReportService _loginLogReportService;
	/// <summary>
	/// The loop waits this long after publishing each result, so a status change appears within
	/// about five seconds plus the request time.
	/// </summary>
	private const int ConnectivityCheckIntervalSeconds = 5;
	private bool _isSyncingJeecgUsers;

	/// <summary>
	/// 是否可以与登录相关控件交互（登录、输入框等）。同步期间为 false。
	/// </summary>
	public bool CanInteractWithLogin => !IsLoading && !IsSyncingJeecgUsers;

	private bool _isBackendConnected;

	/// <summary>
	/// 是否已连接到当前配置的基础平台（Jeecg）。
	/// </summary>
	public bool IsBackendConnected
	{
		get => _isBackendConnected;
		set
		{
			// SetProperty returns true only on an actual change, so the text and brush are
			// re-raised on transitions rather than after every probe.
			if (SetProperty(ref _isBackendConnected, value))
			{
				RaisePropertyChanged(nameof(BackendConnectionStatusText));
				RaisePropertyChanged(nameof(BackendConnectionStatusBrush));
			}
		}
	}

	public LoginInput LoginInput { get; set; }
	public DelegateCommand LoginCommand { get; }
	public DelegateCommand SyncJeecgUsersCommand { get; }
	public DelegateCommand OpenServerSettingsCommand { get; }
	public LoginInputValidator LoginInputValidator { get; private set; }

	private readonly HttpClient _httpClient = new HttpClient();
	private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
	/// <summary>
	/// Cancelled once, after a successful login; the loop then stops whether it is inside an HTTP
	/// send or inside the delay.
	/// </summary>
	private readonly CancellationTokenSource _connectivityCts = new();

	private string _loginMessage = string.Empty;

	/// <summary>是否正在执行用户同步（按钮“同步中...”）。</summary>
	public bool IsSyncingJeecgUsers
	{
		get => _isSyncingJeecgUsers;
		set
		{
			// Raised in addition to the commands' ObservesProperty; CanInteractWithLogin and the
			// button text are computed properties and need an explicit notification.
			if (SetProperty(ref _isSyncingJeecgUsers, value))
			{
				SyncJeecgUsersCommand.RaiseCanExecuteChanged();
				LoginCommand.RaiseCanExecuteChanged();
				RaisePropertyChanged(nameof(SyncJeecgUsersButtonText));
				RaisePropertyChanged(nameof(CanInteractWithLogin));
			}
		}
	}

	public string SyncJeecgUsersButtonText => IsSyncingJeecgUsers ? "同步中..." : "同步 Jeecg 用户";

	public LoginWindowViewModel(
		ISysAuthService authService,
		IDialogService dialogService,
		IJeecgLoginLogReportService loginLogReportService,
		IContainerExtension container,
		IRegionManager regionManager) : base(container, regionManager)
	{
		_authService = authService;
		_dialogService = dialogService;
		_loginLogReportService = loginLogReportService;
		_configuration = container.Resolve<Microsoft.Extensions.Configuration.IConfiguration>();
		// Starts the login-log service's background sync as soon as the view model is built,
		// before any login attempt.
		_loginLogReportService.StartBackgroundSync();

		Title = "系统登录";
		LoginInput = new LoginInput { Username = "admin", Password = "123456" };
		LoginInputValidator = new LoginInputValidator();
		// The async lambda is not awaited by the command, so LoginAsync catches every exception
		// itself to keep failures from escaping.
		LoginCommand = new DelegateCommand(async () => await LoginAsync(), CanLogin)
			.ObservesProperty(() => IsLoading)
			.ObservesProperty(() => IsSyncingJeecgUsers);
		SyncJeecgUsersCommand = new DelegateCommand(async () => await SyncJeecgUsersAsync(), CanSyncJeecgUsers)
			.ObservesProperty(() => IsLoading)
			.ObservesProperty(() => IsSyncingJeecgUsers);
		OpenServerSettingsCommand = new DelegateCommand(OpenServerSettings);

		// 启动时根据后端探测结果展示连接状态
		_ = StartBackendConnectivityLoopAsync(_connectivityCts.Token);
	}

	/// <summary>
	/// 登录反馈信息，用于界面显示错误提示。
	/// </summary>
	public string LoginMessage
	{
		get => _loginMessage;
		set => SetProperty(ref _loginMessage, value);
	}

	/// <summary>
	/// 登录按钮显示文本：登录中... 或 登录。
	/// </summary>
	public string LoginButtonText => IsLoading ? "登录中..." : "登录";

	/// <summary>后端/平台连接状态文本。</summary>
	public string BackendConnectionStatusText => IsBackendConnected ? "后端连接中" : "后端已断开";

	/// <summary>后端/平台连接状态灯颜色。</summary>
	public Brush BackendConnectionStatusBrush => IsBackendConnected ? Brushes.LimeGreen : Brushes.Red;

	/// <summary>
	/// Keeps the login button text, the combined interaction flag and both commands' enabled state
	/// in step with IsLoading.
	/// </summary>
	protected override void OnIsLoadingChanged()
	{
		base.OnIsLoadingChanged();
		RaisePropertyChanged(nameof(LoginButtonText));
		RaisePropertyChanged(nameof(CanInteractWithLogin));
		LoginCommand.RaiseCanExecuteChanged();
		SyncJeecgUsersCommand.RaiseCanExecuteChanged();
	}

	private bool CanLogin()
	{
		return !IsLoading && !IsSyncingJeecgUsers;
	}

	private bool CanSyncJeecgUsers()
	{
		return !IsLoading && !IsSyncingJeecgUsers;
	}

	private async Task SyncJeecgUsersAsync()
	{
		LoginMessage = string.Empty;
		// Setting the flag before the first await disables both commands at once, so a second
		// click cannot start a parallel sync or a login.
		IsSyncingJeecgUsers = true;
		try
		{
			// Yields so the UI can render the "同步中..." text before the service call begins.
			await UIHelper.WaitForRenderAsync();
			var (success, message) = await _authService.SyncJeecgUsersToLocalFromLoginScreenAsync();
			LoginMessage = message;
			if (success)
				_logger?.Information("登录页一键同步 Jeecg 用户成功");
			else
				_logger?.Warning("登录页一键同步 Jeecg 用户：" + message);
		}
		catch (Exception ex)
		{
			LoginMessage = "同步出错：" + ex.Message;
		}
		finally
		{
			// Runs even when the service throws, so the buttons are always re-enabled.
			IsSyncingJeecgUsers = false;
		}
	}

	private async Task LoginAsync()
	{
		IsLoading = true;
		try
		{
			await UIHelper.WaitForRenderAsync();

			var response = await _authService.LoginAsync(LoginInput);
			if (response.Success)
			{
				// 上报远程登录日志（异步，不阻塞主流程）
				_ = _loginLogReportService.ReportLoginAsync(LoginInput.Username, true, "登录成功");

				// 停止连接探测循环
				_connectivityCts.Cancel();
				// The probe loop is stopped before the window swap, so it no longer updates this
				// view model.
				AppSession.CurrentUser = response.User;
				SetUserContext(response.User, response.Token);
				StartTokenCheckTimer();
				var loginWindow = Application.Current.MainWindow;
				var mainWindow = _container.Resolve<MainWindow>();
				// MainWindow is reassigned before the login window closes, so closing the old
				// window is no longer closing the application's main window.
				Application.Current.MainWindow = mainWindow;
				SetRegionManager(mainWindow);
				mainWindow.Show();
				loginWindow.Close();

				// Not awaited, and any failure is not observed here; the user is already in the
				// main window.
				_ = _authService.UpdateUserLoginInfoAsync(response.User);
			}
			else
			{
				LoginMessage = response.Message;
				_ = _loginLogReportService.ReportLoginAsync(LoginInput.Username, false, response.Message);
			}
		}
		catch (Exception ex)
		{
			LoginMessage = "登录出错：" + ex.Message;
			_ = _loginLogReportService.ReportLoginAsync(LoginInput.Username, false, ex.Message);
		}
		finally
		{
			IsLoading = false;
		}
	}

	/// <summary>
	/// 根据配置中的 Jeecg 基础地址和用户列表路径，周期性地做 GET 请求探测平台是否可以正常返回。
	/// </summary>
	private async Task StartBackendConnectivityLoopAsync(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			var connected = false;
			try
			{
				// TrimEnd removes a trailing slash, so a base ending in '/' joined to a path
				// starting with '/' does not produce '//'.
				var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl")?.TrimEnd('/');
				var userListPath = _configuration.GetValue<string>("JeecgIntegration:UserListPath") ?? "/sys/user/scada/queryUser";
				var probeUrl = string.IsNullOrWhiteSpace(baseUrl)
					? string.Empty
					: baseUrl + userListPath + "?pageNo=1&pageSize=1&includeDetail=false";
				// With no base URL configured, no request is sent and the status stays
				// disconnected.
				if (!string.IsNullOrWhiteSpace(probeUrl))
				{
					using var req = new HttpRequestMessage(HttpMethod.Get, probeUrl);
					using var resp = await _httpClient.SendAsync(req, cancellationToken);
					// Any 2xx status counts as connected; network errors, timeouts and
					// cancellation fall into the catch below and count as disconnected.
					connected = resp.IsSuccessStatusCode;
				}
			}
			catch
			{
				connected = false;
			}

			try
			{
				// Marshalled to the UI dispatcher so the change notifications for the status
				// bindings are raised on the UI thread.
				await Application.Current.Dispatcher.InvokeAsync(() => { IsBackendConnected = connected; });
			}
			catch
			{
				// 避免在关闭窗口时抛出异常
			}

			try
			{
				await Task.Delay(TimeSpan.FromSeconds(ConnectivityCheckIntervalSeconds), cancellationToken);
			}
			catch (OperationCanceledException)
			{
				// A cancellation during SendAsync is first published as disconnected; the delay
				// then throws immediately on the cancelled token and the loop ends here.
				break;
			}
		}
	}

	private void OpenServerSettings()
	{
		// Only an OK result changes the message; any other dialog result leaves it as it was.
		_dialogService.ShowDialog("ServerSettingsDialog", r =>
		{
			if (r.Result == ButtonResult.OK)
				LoginMessage = "服务器配置已保存";
		});
	}
}
