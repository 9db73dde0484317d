/*
 * Starts the WPF application and, behind it, the Bluetooth device tracking. The constructor sets
 * up logging, hooks theme, power and device-list events, and starts an async scan. The scan first
 * opens the service connection and starts a watcher for each paired ID it returns. It then hands
 * classic devices to the device getter, and passes LE devices to the LE watcher only after every
 * connected classic device has reported started. The app and its handlers share two stores of
 * device watchers: the deviceConnectionWatchers dictionary on the shared ManagerCommunicator, and
 * the connectedBTDevicesList set. Suspend stops and releases all watchers and resume restarts
 * them, while theme changes swap the single merged theme dictionary.
 */
using Anotar.Serilog;
using QuickControls.Common;
using QuickControls.Connection;
using QuickControls.Entity;
using QuickControls.Strings;
using Microsoft.Win32;
using Newtonsoft.Json;
using Samsung.OneUI.WPF.AppTheme;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.File;
using Serilog.Sinks.Trace;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Vanara.PInvoke;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Globalization;
using Windows.Storage;
using Windows.System.UserProfile;
using Windows.UI.ViewManagement;

namespace QuickControls
{
	public partial class App : Application
	{
		private List<string> _lightThemeResourceUriStrings =
			new List<string>()
			{
				"pack://application:,,,/Styles/QCLightThemeDictionary.xaml"
			};

		private List<string> _darkThemeResourceUriStrings =
			new List<string>()
			{
				"pack://application:,,,/Styles/QCDarkThemeDictionary.xaml"
			};

		/// <summary>
		/// The high-contrast list names the same dark dictionary as the dark list.
		/// </summary>
		private List<string> _highContrastResourceUriStrings =
			new List<string>()
			{
				"pack://application:,,,/Styles/QCDarkThemeDictionary.xaml"
			};

		/// <summary>
		/// Raised after the theme dictionary is replaced, carrying the app and system theme codes
		/// where 0 means dark.
		/// </summary>
		public event EventHandler<(int currentAppTheme, int currentSystemTheme)> themeChanged;
		/// <summary>
		/// Filled by BluetoothDeviceGetter; each addition reaches DeviceIds_CollectionChanged,
		/// which may create a connection watcher for the new ID.
		/// </summary>
		internal ObservableCollection<string> deviceIds = new ObservableCollection<string>();
		internal BluetoothDeviceGetter deviceGetter;
		internal LEDeviceConnectionStatusWatcher leConnWatcher = new LEDeviceConnectionStatusWatcher();
		/// <summary>
		/// Holds connected classic device IDs and device IDs mapped from connected LE container
		/// IDs; the settings completion notice is sent when DeviceConnectionProcessCompleted
		/// empties it.
		/// </summary>
		private HashSet<string> connectedBTDevicesList = new HashSet<string>();
		/// <summary>
		/// Extra properties fetched by every FindAllAsync query here; the container ID is what
		/// GetContainerID reads.
		/// </summary>
		private readonly string[] properties = new[] { "System.Devices.Aep.ContainerId", "System.Devices.Aep.IsConnected" };
		public static App instance;
		public int pairedDeviceCount = 0;
		/// <summary>
		/// Set on suspend and cleared on resume, so watchers are restarted only if a suspend
		/// stopped them.
		/// </summary>
		private bool watchersStoppedForSleepStateUpdate = false;
		private AppService.ManagerCommunicator idReceiver = null;
		/// <summary>
		/// Only 0 is treated as dark; any other value, including the registry fallback of -1,
		/// selects light.
		/// </summary>
		public int currentAppTheme;
		public int currentSystemTheme;
		public static AccessibilitySettings accessibilitySettings = new AccessibilitySettings();
		/// <summary>
		/// Caller and LineNumber come from the WithCaller enrichment configured in
		/// InitializeLogger.
		/// </summary>
		private const string OutputTemplate = "[{Timestamp:dd-MM-yyyy HH:mm:ss.fff} {Caller}:{LineNumber} {Level:u10}] {Message:lj} {NewLine}{Exception}";

		public App()
		{
			InitializeComponent();
			InitializeLogger();
			// Must be set before the scan starts, because ConnectToGetPairedDevices and
			// DeviceIds_CollectionChanged go through instance.
			instance = this;
			deviceGetter = new BluetoothDeviceGetter(deviceIds);
			deviceIds.CollectionChanged += DeviceIds_CollectionChanged;
			AppService.ManagerCommunicator.SharedInstance.ThemePreferenceChanged += ThemePreferenceChanged;
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			ModernStandbyDetector.PowerModeChanged += ModernStandbyDetector_PowerModeChanged;
			// An async void call, so the constructor returns at its first await and the scan
			// continues in the background.
			ConnectToGetPairedDevices();
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			Locales.CurrentCulture = new CultureInfo(GlobalizationPreferences.Languages.ToList()[0]);
			// Computes currentAppTheme, which the next call reads to choose the initial theme.
			SetThemeDictionary();
			AppThemeProvider.Instance.InitializeAppTheme(currentAppTheme == 0 ? AppThemeSettings.DARK : AppThemeSettings.LIGHT,
				_lightThemeResourceUriStrings, _darkThemeResourceUriStrings, _highContrastResourceUriStrings);
		}

		/// <summary>
		/// The resources and merged dictionaries are cleared before the theme dictionary is merged,
		/// so light and dark dictionaries never stack.
		/// </summary>
		private void SetThemeDictionary()
		{
			GetCurrentThemes();
			Current.Resources.Clear();
			Current.Resources.MergedDictionaries.Clear();
			Current.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri("Styles/QC" + (currentAppTheme == 0 ? "Dark" : "Light") + "ThemeDictionary.xaml", UriKind.Relative) });
		}

		public static void InitializeLogger()
		{
			// Logs go under the app's local data folder; the file rolls daily and each file is
			// capped at 1 << 30 = 1,073,741,824 bytes.
			string destPath = System.IO.Path.Combine(ApplicationData.Current.LocalFolder.Path, "Logs/QCLog.log");
			Log.Logger = new LoggerConfiguration().Enrich.WithCaller().MinimumLevel.Debug().WriteTo
				.Trace(LogEventLevel.Verbose, OutputTemplate)
				.WriteTo.File(destPath, LogEventLevel.Verbose, OutputTemplate, fileSizeLimitBytes: Convert.ToInt64(1 << 30), rollingInterval: RollingInterval.Day)
				.CreateLogger();
		}

		private async void ConnectToGetPairedDevices()
		{
			idReceiver = AppService.ManagerCommunicator.SharedInstance;
			// If the connection fails, no service watchers are created, but the Bluetooth
			// enumeration below still runs.
			if (await idReceiver.OpenConnection())
			{
				foreach (string id in await idReceiver.RequestPairedDeviceIds())
				{
					// TryAdd skips IDs that already have a watcher, so only a newly created
					// watcher is started.
					if (idReceiver.deviceConnectionWatchers.TryAdd(id, new PairedDeviceConnectionStatusWatcher(id)))
					{
						idReceiver.deviceConnectionWatchers[id].Start();
					}
				}
			}
			// Two queries: connected classic devices, and all classic devices.
			DeviceInformationCollection btInfoCollection = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected), properties);
			DeviceInformationCollection btAllInfoCollection = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelector(), properties);
			// This is the number of connected classic devices. CheckAllBTPairedStarted counts it
			// down once per started event, and the LE scan runs only when it reaches zero. For
			// example, 3 connected devices need 3 events before the LE devices are sent. With none
			// connected, no event brings it to zero, so the scan runs at the end of this method.
			instance.pairedDeviceCount = btInfoCollection.Count();
			PairedDeviceConnectionStatusWatcher.pairedDeviceStartedEvent += CheckAllBTPairedStarted;
			if (btInfoCollection.Count != 0)
			{
				foreach (DeviceInformation device in btInfoCollection)
				{
					connectedBTDevicesList.Add(device.Id);
					deviceGetter.DeviceWatcher_Added(device);
				}
			}
			// Devices already added from the connected pass are skipped, so each device is added
			// once.
			foreach (DeviceInformation device in btAllInfoCollection)
			{
				if (!connectedBTDevicesList.Contains(device.Id))
				{
					deviceGetter.DeviceWatcher_Added(device);
				}
			}
			if (btInfoCollection.Count == 0)
			{
				await SendLEDevicesToWatcher();
			}
		}

		/// <summary>
		/// With connected devices, the LE scan runs only on the event that brings the count to
		/// exactly zero.
		/// </summary>
		private async void CheckAllBTPairedStarted(object sender, EventArgs e)
		{
			pairedDeviceCount--;
			if (pairedDeviceCount == 0)
			{
				await SendLEDevicesToWatcher();
			}
		}

		private async Task SendLEDevicesToWatcher()
		{
			// Connected LE devices are handled first so their mapped IDs join the set of devices
			// waited on.
			DeviceInformationCollection btLEPairedInfoCollection = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected), properties);
			if (btLEPairedInfoCollection.Count != 0)
			{
				foreach (DeviceInformation device in btLEPairedInfoCollection)
				{
					string containerID = LEDeviceConnectionStatusWatcher.GetContainerID(device);
					// A container ID maps to a device ID only if the shared communicator already
					// knows it; unmapped LE devices are still passed to the watcher.
					if (AppService.ManagerCommunicator.SharedInstance.containerAndIdDict.ContainsKey(containerID) &&
						AppService.ManagerCommunicator.SharedInstance.containerAndIdDict.TryGetValue(containerID, out string deviceID))
					{
						connectedBTDevicesList.Add(deviceID);
					}
					leConnWatcher.LEWatcher_Added(device);
				}

				// Completion events are watched only if some connected device is pending. With the
				// set empty, no completion notice is sent from here.
				if (connectedBTDevicesList.Count > 0)
				{
					LogTo.Debug("QC Found Connected Buds.");
					Features.ExtendedStatus.ExtendedStatusUpdateManager.DeviceConnectionProcessCompletedEvent += DeviceConnectionProcessCompleted;
					Connection.Communication.BudsCommunicationManager.DeviceConnectionProcessCompletedEvent += DeviceConnectionProcessCompleted;
				}
			}
			// Paired LE devices already passed as connected are skipped, so each one reaches
			// LEWatcher_Added once.
			DeviceInformationCollection btLEInfoCollection = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true), properties);

			foreach (DeviceInformation device in btLEInfoCollection)
			{
				if (!btLEPairedInfoCollection.Any(paired => paired.Id == device.Id))
				{
					leConnWatcher.LEWatcher_Added(device);
				}
			}
		}

		/// <summary>
		/// Either manager's completion event removes its ID. When the set empties, both handlers
		/// are detached, so the completion notice is sent once per subscription.
		/// </summary>
		private void DeviceConnectionProcessCompleted(object sender, string id)
		{
			if (connectedBTDevicesList.Contains(id))
			{
				connectedBTDevicesList.Remove(id);
			}
			if (connectedBTDevicesList.Count == 0)
			{
				LogTo.Debug("Connected Buds Processing Completed.");
				Features.ExtendedStatus.ExtendedStatusUpdateManager.DeviceConnectionProcessCompletedEvent -= DeviceConnectionProcessCompleted;
				Connection.Communication.BudsCommunicationManager.DeviceConnectionProcessCompletedEvent -= DeviceConnectionProcessCompleted;
				AppService.ManagerCommunicator.SharedInstance.SendSettingsConnectedBudsListCompleted();
			}
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs exc)
		{
			// Logs the stack trace and message, then each entry of the exception's Data as a key
			// line followed by a value line.
			var ex = (Exception)exc.ExceptionObject;
			LogTo.Debug("Stack trace : " + ex.StackTrace);
			LogTo.Debug("Message : " + ex.Message);
			LogTo.Error(ex.Message);
			foreach (DictionaryEntry item in ex.Data)
			{
				string key = Convert.ToString(item.Key);
				LogTo.Error(key);
				string value = Convert.ToString(item.Value);
				LogTo.Error(value);
			}
		}

		private void ModernStandbyDetector_PowerModeChanged(object sender, PowerNotificationArgs args)
		{
			// The whole notification is written to the log as JSON.
			LogTo.Debug(JsonConvert.SerializeObject(args));
			switch (args.Mode)
			{
				case PowerBroadcastType.PBT_APMRESUMEAUTOMATIC:
				case PowerBroadcastType.PBT_APMRESUMESUSPEND:
					if (!watchersStoppedForSleepStateUpdate)
					{
						LogTo.Debug("Already started watchers. No need to start again.");
						break;
					}
					watchersStoppedForSleepStateUpdate = false;
					// The flag is cleared before the restart, so a second resume notice skips it.
					this.Dispatcher.Invoke(() => { StartAllStoppedConnWatchers(); });
					break;
				// The flag is set before stopping so the next resume knows to restart. Invoke runs
				// the stop synchronously on the UI thread.
				case PowerBroadcastType.PBT_APMSUSPEND:
					watchersStoppedForSleepStateUpdate = true;
					this.Dispatcher.Invoke(() => { DisconnectAllServiceAndStopConnectionStatusWatcher(); });
					break;
				default:
					break;
			}
			// Every notification is forwarded, including modes that changed nothing here.
			AppService.ManagerCommunicator.SharedInstance.SendModernStandbyUpdate(args.Mode);
		}

		private void ThemePreferenceChanged(object sender, EventArgs e)
		{
			LogTo.Debug("Theme changed");
			SetThemeDictionary();
			// Maps 0 to DARK and anything else to LIGHT, matching the dictionary chosen in
			// SetThemeDictionary.
			AppThemeProvider.Instance.SetAppThemeSetting(currentAppTheme == 0 ? AppThemeSettings.DARK : AppThemeSettings.LIGHT);
			themeChanged?.Invoke(this, (currentAppTheme, currentSystemTheme));
		}

		private void GetCurrentThemes()
		{
			if (accessibilitySettings.HighContrast)
			{
				// "High Contrast White" gives 1 (light) for both codes; any other scheme gives 0
				// (dark).
				currentSystemTheme = currentAppTheme = (accessibilitySettings.HighContrastScheme == "High Contrast White" ? 1 : 0);
			}
			else
			{
				var themeSettings = (ApplicationDataCompositeValue)ApplicationData.Current.LocalSettings.Values["SavedDarkThemeSettings"];
				string selectionMode = (string)themeSettings["SelectionMode"];
				// In Auto mode, AppsUseLightTheme is used directly: 1 light, 0 dark, or -1 if the
				// value is absent. Otherwise "Dark" gives 0 and any other saved choice gives 1.
				currentAppTheme = selectionMode == "Auto" ?
					(int)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "AppsUseLightTheme", -1) :
					(string)themeSettings["ThemeSelected"] == "Dark" ? 0 : 1;
				// Outside high contrast, the system theme always comes from the registry, whatever
				// the saved app choice.
				currentSystemTheme = (int)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "SystemUsesLightTheme", -1);
			}
		}

		private void DisconnectAllServiceAndStopConnectionStatusWatcher()
		{
			foreach (KeyValuePair<string, PairedDeviceConnectionStatusWatcher> item in idReceiver.deviceConnectionWatchers)
			{
				// Each watcher is stopped before its connection is released with false.
				item.Value.Stop();
				item.Value.ReleaseConnection(false);
			}
		}

		private void StartAllStoppedConnWatchers()
		{
			foreach (KeyValuePair<string, PairedDeviceConnectionStatusWatcher> item in idReceiver.deviceConnectionWatchers)
			{
				// Restarts every watcher in the dictionary, including any added while the system
				// was suspended.
				item.Value.Start();
			}
		}

		private void DeviceIds_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only the first new item is examined. The ignore list is reduced to its IDs, and a
			// watcher is created only for a non-ignored ID that has none yet.
			if (e.NewItems != null && e.NewItems.Count > 0 && Common.Storage.GetIgnoreList() is List<Tuple<string, GBWearableDeviceType>> ignoreItems && ignoreItems != null)
			{
				var idsOnly = new List<string>();
				foreach (Tuple<string, GBWearableDeviceType> item in ignoreItems)
				{
					idsOnly.Add(item.Item1);
				}
				if (e.NewItems[0] is string deviceID && !idsOnly.Contains(deviceID) && !idReceiver.deviceConnectionWatchers.ContainsKey(deviceID))
				{
					LogTo.Debug($"Adding {deviceID} in watcher list");
					// The add and Start run on the UI thread, the same thread the suspend and
					// resume handlers use. TryAdd guards against an ID added after the ContainsKey
					// check.
					instance.Dispatcher.Invoke(() =>
					{
						if (idReceiver.deviceConnectionWatchers.TryAdd(deviceID, new PairedDeviceConnectionStatusWatcher(deviceID)))
						{
							idReceiver.deviceConnectionWatchers[deviceID].Start();
						}
					});
				}
			}
		}
	}
}
