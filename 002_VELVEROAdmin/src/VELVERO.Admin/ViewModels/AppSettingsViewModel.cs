/*
 * Holds the signed-in user's theme and layout choices, applies them to the running WPF
 * application, and writes them to a JSON file for each user. Changing a property goes through
 * SetProperty, which can apply the skin and then calls UpdateAppSettings. That call rewrites the
 * file only if it already exists. UpdateSkin replaces the skin and theme sources in the
 * application's merged dictionaries, then re-adds the app's own colour and brush dictionaries
 * through AddResourceDictionary.
 */
using HandyControl.Data;
using HandyControl.Themes;
using HandyControl.Tools;
using Mapster;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using System.IO;
using System.Windows;
using VELVERO.Admin.Core.EventBus;
using VELVERO.Admin.Core.Helper;
using VELVERO.Admin.Core.Model;
using VELVERO.Admin.Core.Session;

namespace VELVERO.Admin.ViewModels;

/// <summary>
/// 应用程序设置 ViewModel，提供皮肤和应用程序级别设置，并支持持久化到 appsettings.json。
/// </summary>
public class AppSettingsViewModel : BindableBase
{
	/// <summary>
	/// Stays null until the getter first reads it, so the default is not chosen until the value is
	/// first needed.
	/// </summary>
	private SkinType? _skinType;

	/// <summary>
	/// 皮肤类型，表示当前应用程序的主题（明亮或暗黑）。
	/// </summary>
	public SkinType? SkinType
	{
		get
		{
			// The default is filled in lazily, so it reflects whatever SyncWithSystem is at the
			// time of that first read.
			_skinType ??= GetDefaultSkinType();
			return _skinType;
		}
		set
		{
			// When SyncWithSystem is true, nothing is applied or saved here, because the
			// SyncWithSystem setter applies the skin itself.
			if (SetProperty(ref _skinType, value) && value != null)
			{
				// 手动选择主题
				if (!SyncWithSystem)
				{
					UpdateSkin(value!.Value);
					UpdateAppSettings();
				}
			}
		}
	}

	private bool _syncWithSystem;

	/// <summary>
	/// 是否与系统同步主题。
	/// </summary>
	public bool SyncWithSystem
	{
		get => _syncWithSystem;
		set
		{
			if (SetProperty(ref _syncWithSystem, value))
			{
				RaisePropertyChanged(nameof(IsNotSyncWithSystem));
				if (value)
				{
					// The SkinType setter skips UpdateSkin at this point because sync is already
					// true, so the skin is applied explicitly on the next line. This also applies
					// it when the system value equals the current one and SetProperty returns
					// false.
					SkinType = GetSkinTypeBySystem();
					UpdateSkin(SkinType!.Value);
				}
				// Turning sync off leaves the current skin unchanged and only saves the setting.
				UpdateAppSettings();
			}
		}
	}

	/// <summary>
	/// 表示不与系统同步的状态。
	/// </summary>
	public bool IsNotSyncWithSystem => !SyncWithSystem;

	private bool _isTabControlVisible = true;

	/// <summary>
	/// 是否显示工作区标签页控件。
	/// </summary>
	public bool IsTabControlVisible
	{
		get => _isTabControlVisible;
		set
		{
			if (SetProperty(ref _isTabControlVisible, value))
			{
				UpdateAppSettings();
			}
		}
	}

	private SkinType GetDefaultSkinType()
	{
		return SyncWithSystem
			? GetSkinTypeBySystem()
			: Properties.AppSettings.Default.SkinType;
	}

	/// <summary>
	/// 根据系统主题获取皮肤类型。
	/// </summary>
	public static SkinType GetSkinTypeBySystem()
	{
		return VELVERO.Admin.Core.Helper.SystemHelper.DetermineIfInLightThemeMode()
			? HandyControl.Data.SkinType.Default // Light
			: HandyControl.Data.SkinType.Dark;   // Dark
	}

	/// <summary>
	/// 获取当前应用程序的皮肤类型。
	/// </summary>
	/// <returns>当前皮肤类型。</returns>
	public static SkinType GetSkinType()
	{
		Theme? theme = Application.Current.Resources.MergedDictionaries.OfType<Theme>().FirstOrDefault();
		if (theme is not null)
		{
			// Inside this branch theme is already non-null, so the fallback to Default covers only
			// a null Skin.
			return theme?.Skin ?? HandyControl.Data.SkinType.Default;
		}

		ResourceDictionary? skin = Application.Current.Resources.MergedDictionaries
			.Where(it => it.Source.OriginalString.StartsWith(
						"pack://application:,,,/HandyControl;component/Themes/Skin"))
			.FirstOrDefault();

		if (skin is not null)
		{
			string? source = skin.Source.OriginalString;
			// The name is the text between "Skin" and the last dot, for example
			// ".../Themes/SkinDark.xaml" gives "Dark". Enum.Parse throws if that text is not a
			// SkinType member.
			int startIndex = source.IndexOf("Skin") + 4;
			int endIndex = source.LastIndexOf('.');
			string? themeName = source[startIndex..endIndex];
			return (SkinType)Enum.Parse(typeof(SkinType), themeName);
		}

		return HandyControl.Data.SkinType.Default;
	}

	public static void UpdateSkin(SkinType skinType)
	{
		Theme? theme = Application.Current.Resources.MergedDictionaries.OfType<Theme>().FirstOrDefault();
		if (theme is not null)
		{
			// Index 0 is taken to be the skin and index 1 the theme. This path returns without
			// publishing ThemeChangedEvent.
			theme.MergedDictionaries[0].Source = ResourceHelper.GetSkin(skinType).Source;
			theme.MergedDictionaries[1].Source = ResourceHelper.GetStandaloneTheme().Source;

			AddResourceDictionary(skinType);
			return;
		}

		var skins = Application.Current.Resources.MergedDictionaries
			.Where(it => it.Source.OriginalString.StartsWith(
				"pack://application:,,,/HandyControl;component/Themes/"))
			.ToList();

		// With fewer than two HandyControl theme dictionaries present, the skin stays as it was
		// and no event is published.
		if (skins == null || skins.Count < 2)
		{
			return;
		}

		skins[0].Source = ResourceHelper.GetSkin(skinType).Source;
		skins[1].Source = ResourceHelper.GetStandaloneTheme().Source;

		AddResourceDictionary(skinType);

		ContainerLocator.Container.Resolve<IEventAggregator>()
			.GetEvent<ThemeChangedEvent>()
			.Publish(skinType);
	}

	/// <summary>
	/// 获取应用设置文件路径（每个用户独立）。
	/// </summary>
	public static string GetFilePath()
	{
		// Each account gets its own folder under the application's base directory.
		var relativePath = $@"AppSettings\{AppSession.CurrentUser.Account}\appsettings.json";
		return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);
	}

	/// <summary>
	/// 更新配置文件（变更后调用）。
	/// </summary>
	public void UpdateAppSettings()
	{
		string filePath = GetFilePath();
		// Only a file that already exists is rewritten, so SaveAppSettings must create it first.
		if (!File.Exists(filePath)) return;

		SaveAppSettings(filePath);
	}

	/// <summary>
	/// 将当前设置保存到配置文件中。
	/// </summary>
	/// <param name="filePath"></param>
	public void SaveAppSettings(string? filePath = null)
	{
		filePath ??= GetFilePath();
		string? dir = Path.GetDirectoryName(filePath);
		if (!Directory.Exists(dir))
		{
			Directory.CreateDirectory(dir);
		}

		// Mapster copies this view model's properties onto a new AppSettings object, which is then
		// written as indented JSON.
		var settings = this.Adapt<AppSettings>();
		File.WriteAllText(filePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
	}

	private static void AddResourceDictionary(SkinType skinType)
	{
		// All four app dictionaries are removed first, so repeated skin changes do not pile up
		// duplicates.
		RemoveResourceDictionaryBySource("/Resources/Styles/HandyControl/Colors.xaml");
		RemoveResourceDictionaryBySource("/Resources/Styles/HandyControl/ColorsDark.xaml");
		RemoveResourceDictionaryBySource("/Resources/Styles/HandyControl/ColorsViolet.xaml");
		RemoveResourceDictionaryBySource("/Resources/Styles/HandyControl/Brushes.xaml");

		if (skinType == HandyControl.Data.SkinType.Default)
		{
			Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
			{
				Source = new Uri("/Resources/Styles/HandyControl/Colors.xaml", UriKind.Relative)
			});
		}
		else if (skinType == HandyControl.Data.SkinType.Dark)
		{
			Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
			{
				Source = new Uri("/Resources/Styles/HandyControl/ColorsDark.xaml", UriKind.Relative)
			});
		}
		else if (skinType == HandyControl.Data.SkinType.Violet)
		{
			// Any other skin type gets no colour dictionary, only Brushes.
			Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
			{
				Source = new Uri("/Resources/Styles/HandyControl/ColorsViolet.xaml", UriKind.Relative)
			});
		}

		// Brushes.xaml is added after the colour dictionary, so it always ends up last in the
		// merged list.
		Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
		{
			Source = new Uri("/Resources/Styles/HandyControl/Brushes.xaml", UriKind.Relative)
		});
	}

	private static void RemoveResourceDictionaryBySource(string sourceEndsWith)
	{
		// Only the first dictionary whose source ends with the given path is removed.
		var dict = Application.Current.Resources.MergedDictionaries
			.FirstOrDefault(d => d.Source?.OriginalString?.EndsWith(sourceEndsWith) ?? false);

		if (dict != null)
		{
			Application.Current.Resources.MergedDictionaries.Remove(dict);
		}
	}
}
