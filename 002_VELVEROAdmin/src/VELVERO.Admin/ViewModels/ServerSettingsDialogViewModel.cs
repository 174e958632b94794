/*
 * Edits the server connection settings loaded through ServerSettingsStore, and works both as a
 * Prism dialog and as a settings page outside any dialog. The constructor loads the settings once
 * and falls back to a default model if reading fails. Save checks the address and port and writes
 * the settings through the store. It then closes the dialog with OK, or on the page shows a
 * success notice. Cancel closes with Cancel in a dialog, or on the page reloads the stored values
 * and discards the edits.
 */
using HandyControl.Controls;
using Prism.Commands;
using Prism.Dialogs;
using Prism.Mvvm;
using VELVERO.Admin.Core;
using VELVERO.Admin.Helper;

namespace VELVERO.Admin.ViewModels;

/// <summary>
/// 服务器设置：编辑 Configuration/appsettings.json 的 JeecgIntegration 节（对话框 ServerSettingsDialog，也用于登录设置页）
/// </summary>
public class ServerSettingsDialogViewModel : BindableBase, IDialogAware
{
    private readonly ILoggerService _logger;
    private ServerSettingsStore.ServerSettingsModel _settings;

    public ServerSettingsDialogViewModel(ILoggerService logger)
    {
        _logger = logger;
        _settings = LoadSettings();
        SaveCommand = new DelegateCommand(Save);
        CancelCommand = new DelegateCommand(Cancel);
    }

    /// <summary>对话框标题</summary>
    public string Title => "服务器设置";

    /// <summary>协议选项</summary>
    public IReadOnlyList<string> SchemeOptions { get; } = new[] { "http", "https" };

    /// <summary>正在编辑的服务器设置</summary>
    public ServerSettingsStore.ServerSettingsModel Settings
    {
        get => _settings;
        private set => SetProperty(ref _settings, value);
    }

    public DelegateCommand SaveCommand { get; }

    public DelegateCommand CancelCommand { get; }

    /// <summary>
    /// Never assigned in this class; Save and Cancel read IsInitialized to tell whether they are
    /// running inside a dialog or on the page.
    /// </summary>
    public DialogCloseListener RequestClose { get; }

    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
    }

    private void Save()
    {
        // Rejects a blank or whitespace address and any port outside 1..65535, for example 0 or
        // 70000; nothing is written and the form stays open.
        if (string.IsNullOrWhiteSpace(Settings.Ip) || Settings.Port is <= 0 or > 65535)
        {
            Growl.Warning("请填写正确的服务器地址和端口");
            return;
        }

        try
        {
            ServerSettingsStore.Save(Settings);
            _logger.Information($"服务器配置已保存: {Settings.BaseScheme}://{Settings.Ip}:{Settings.Port}{Settings.BasePath}, 断开连接={Settings.DisconnectConnection}");
        }
        catch (Exception ex)
        {
            _logger.Error("保存服务器配置失败: " + ex.Message, ex);
            Growl.Error("保存服务器配置失败：" + ex.Message);
            // Returning here keeps the dialog open after a failed write, so the user can correct
            // the values and save again.
            return;
        }

        if (RequestClose.IsInitialized)
        {
            RequestClose.Invoke(ButtonResult.OK);
        }
        else
        {
            // 登录设置页（不在对话框中）
            Growl.Success("服务器配置已保存");
        }
    }

    private void Cancel()
    {
        if (RequestClose.IsInitialized)
        {
            RequestClose.Invoke(ButtonResult.Cancel);
        }
        else
        {
            // Replacing Settings raises change notification, so every bound field reverts to the
            // stored values.
            Settings = LoadSettings();
        }
    }

    /// <summary>
    /// Any exception from the store is logged and replaced by a new default model, so the
    /// constructor and Cancel never fail on an unreadable configuration.
    /// </summary>
    private ServerSettingsStore.ServerSettingsModel LoadSettings()
    {
        try
        {
            return ServerSettingsStore.Load();
        }
        catch (Exception ex)
        {
            _logger.Error("读取服务器配置失败: " + ex.Message, ex);
            return new ServerSettingsStore.ServerSettingsModel();
        }
    }
}
