/*
 * Stores app settings in the Windows local settings container, writing values as JSON strings.
 * GetValue returns raw stored entries, while SaveValue writes them. For the BT_DEVICE_IDS key,
 * SaveValue appends one id to the stored list instead of replacing it. The ignore and supported
 * device lists are updated by reading, modifying and writing back: each Add method loads the list,
 * returns early if the (id, type) pair is already there, appends it and saves through SaveValue.
 * Every member is static and uses the one shared container.
 */
using Newtonsoft.Json;
using QuickControls.Common;
using QuickControls.Entity;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using Windows.Storage;

namespace QuickControls.Common
{
    class Storage
    {
        /// <summary>
        /// Created on first use; PublicationOnly lets racing threads run the factory more than
        /// once, but only one logger is kept.
        /// </summary>
        private static readonly Lazy<ILogger> LazyAnotarLogger = new Lazy<ILogger>(Log.ForContext<Storage>, LazyThreadSafetyMode.PublicationOnly);
        private static ApplicationDataContainer _applicationDataContainer = ApplicationData.Current.LocalSettings;
        internal const string BT_DEVICE_IDS = "BT_DEVICE_IDS";
        private const string IGNORE_LIST = "IGNORE_LIST_BUDS3F";
        private const string SUPPORTED_DEVICE_LIST = "SUPPORTED_DEVICE_LIST_BUDS3F";

        /// <summary>
        /// Hands back the stored object without deserializing it, so anything written by SaveValue
        /// comes back as its JSON string.
        /// </summary>
        public static bool GetValue(string key, out object value)
        {
            if (_applicationDataContainer.Values.ContainsKey(key))
            {
                value = _applicationDataContainer.Values[key];
                return true;
            }
            value = null;
            return false;
        }

        public static void SaveValue(string key, object value)
        {
            // For this key, value is treated as a single id string rather than a whole list. With
            // ["a"] stored, saving "b" writes ["a","b"], while saving "a" writes nothing.
            if (key.Equals(BT_DEVICE_IDS))
            {
                var devices = DeviceIdsFromStorage();
                if (!devices.Contains(value as string))
                {
                    devices.Add(value as string);
                    value = devices;
                    _applicationDataContainer.Values[key] = JsonConvert.SerializeObject(devices);
                }
            }
            else
            {
                _applicationDataContainer.Values[key] = JsonConvert.SerializeObject(value);
            }
        }

        /// <summary>
        /// Returns an empty list when the key is absent; otherwise parses the JSON string that
        /// SaveValue stored.
        /// </summary>
        internal static List<String> DeviceIdsFromStorage()
        {
            if (!_applicationDataContainer.Values.ContainsKey(BT_DEVICE_IDS))
            {
                return new List<string>();
            }
            return JsonConvert.DeserializeObject<List<String>>(_applicationDataContainer.Values[BT_DEVICE_IDS] as string);
        }

        public static List<Tuple<string, GBWearableDeviceType>> GetIgnoreList()
        {
            if (!_applicationDataContainer.Values.ContainsKey(IGNORE_LIST))
            {
                return new List<Tuple<string, GBWearableDeviceType>>();
            }
            // Each Tuple is serialized with Item1 and Item2 fields, so the stored JSON is read
            // back into the same pairs.
            return JsonConvert.DeserializeObject<List<Tuple<string, GBWearableDeviceType>>>(_applicationDataContainer.Values[IGNORE_LIST] as string);
        }

        /// <summary>
        /// Overwrites the whole stored list rather than merging with it.
        /// </summary>
        public static void SetIgnoreList(List<Tuple<string, GBWearableDeviceType>> ignoreList) => SaveValue(IGNORE_LIST, ignoreList);

        public static void AddToIgnoreList(string deviceId, GBWearableDeviceType deviceType)
        {
            if (string.IsNullOrEmpty(deviceId)) return;

            var ignoreList = GetIgnoreList();
            // Deserializing can still give null, for example after SetIgnoreList(null) stores the
            // JSON text "null".
            if (ignoreList != null)
            {
                // Tuples compare by value, so the same id with a different device type counts as a
                // separate entry.
                if (ignoreList.Contains(Tuple.Create(deviceId, deviceType)))
                {
                    LazyAnotarLogger.Value.Debug($"{deviceId} already exists in ignore list");
                    return;
                }

                Tuple<string, GBWearableDeviceType> device = new Tuple<String, GBWearableDeviceType>(deviceId, deviceType);
                ignoreList.Add(device);
            }
            else
            {
                ignoreList = new List<Tuple<String, GBWearableDeviceType>>() { new Tuple<string, GBWearableDeviceType>(deviceId, deviceType) };
            }
            SaveValue(IGNORE_LIST, ignoreList);
        }

        public static List<Tuple<string, GBWearableDeviceType>> GetSupportedDeviceList()
        {
            if (!_applicationDataContainer.Values.ContainsKey(SUPPORTED_DEVICE_LIST))
            {
                return new List<Tuple<string, GBWearableDeviceType>>();
            }
            return JsonConvert.DeserializeObject<List<Tuple<string, GBWearableDeviceType>>>(_applicationDataContainer.Values[SUPPORTED_DEVICE_LIST] as string);
        }

        public static void SetSupportedDeviceList(List<Tuple<string, GBWearableDeviceType>> supportedDeviceList) => SaveValue(SUPPORTED_DEVICE_LIST, supportedDeviceList);

        public static void AddToSupportedDeviceList(string deviceId, GBWearableDeviceType deviceType)
        {
            if (string.IsNullOrEmpty(deviceId)) return;

            var supportedDeviceList = GetSupportedDeviceList();
            // Duplicates are matched on both id and device type before the list is saved again.
            if (supportedDeviceList.Contains(Tuple.Create(deviceId, deviceType)))
            {
                LazyAnotarLogger.Value.Debug($"{deviceId} already exists in supported list");
                return;
            }
            Tuple<string, GBWearableDeviceType> device = new Tuple<String, GBWearableDeviceType>(deviceId, deviceType);
            supportedDeviceList.Add(device);
            SaveValue(SUPPORTED_DEVICE_LIST, supportedDeviceList);
        }

        public static void SaveBluetoothDeviceForLePurpose(BudsDeviceForLE device)
        {
            // Writes directly, bypassing SaveValue, under the address text plus "Group", so each
            // address keeps one entry that later saves replace.
            _applicationDataContainer.Values[device.bluetoothAddress.ToString() + "Group"] = Newtonsoft.Json.JsonConvert.SerializeObject(device);
        }
    }
}
