/*
 * Wraps Win32 Bluetooth and kernel calls through P/Invoke and adds two helpers that walk the local
 * Bluetooth radios. Both helpers follow the same order. BluetoothFindFirstRadio opens an
 * enumeration and yields the first radio handle. Each radio handle is closed with CloseHandle
 * before BluetoothFindNextRadio fetches the next one, and BluetoothFindRadioClose ends the
 * enumeration. Exceptions in either helper are caught and only logged, so callers see just the
 * return value or nothing. The nested structs mirror the native layouts these calls expect.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Vanara.PInvoke;

namespace QuickControls.Connection.Communication
{
    internal abstract class NativeAPI
    {
        /// <summary>
        /// Equals the Win32 invalid handle value of minus one.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE = new IntPtr(-1);
        /// <summary>
        /// PublicationOnly lets racing threads each build a logger but publishes only the first,
        /// without locking.
        /// </summary>
        private static Lazy<ILogger> LazyAnotarLogger = new Lazy<ILogger>(Serilog.Log.ForContext<NativeAPI>, LazyThreadSafetyMode.PublicationOnly);

        [DllImport("irprops.cpl", EntryPoint = "BluetoothRemoveDevice", SetLastError = true)]
        private static extern uint BluetoothRemoveDevice(ref ulong pAddress);

        [DllImport("bthprops.cpl", CharSet = CharSet.Auto)]
        internal static extern IntPtr BluetoothFindFirstRadio(ref BLUETOOTH_FIND_RADIO_PARAMS pbtfrp, ref IntPtr phRadio);

        [DllImport("bthprops.cpl", CharSet = CharSet.Auto)]
        internal static extern bool BluetoothFindNextRadio(IntPtr hFind, ref IntPtr phRadio);

        [DllImport("bthprops.cpl", CharSet = CharSet.Auto)]
        internal static extern bool BluetoothFindRadioClose(IntPtr hFind);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(IntPtr DeviceHandle, int IoControlCode, ref long InBuffer, int InBufferSize, IntPtr OutBuffer, int OutBufferSize, ref int BytesReturned, IntPtr Overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegNotifyChangeKeyValue(
            Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
            bool watchSubtree,
            int dwNotifyFilter,
            Microsoft.Win32.SafeHandles.SafeWaitHandle hEvent,
            bool fAsynchronous);

        [DllImport("bthprops.cpl", ExactSpelling = true, SetLastError = true)]
        public static extern uint BluetoothSetServiceState(IntPtr hRadio, ref BLUETOOTH_DEVICE_INFO pbtdi, ref Guid pGuidService, uint dwServiceFlags);

        [DllImport("bthprops.cpl", SetLastError = true)]
        public static extern uint BluetoothGetDeviceInfo(IntPtr hRadio, ref BLUETOOTH_DEVICE_INFO pbtdi);

        /// <summary>
        /// Disconnects the remote Bluetooth device through the first local radio that accepts the request
        /// </summary>
        public static bool DisconnectBTNative(long addr)
        {
            LazyAnotarLogger.Value.Debug("[+]");
            bool flag = false;
            try
            {
                IntPtr phFind = IntPtr.Zero;

                //BluetoothSetServiceState)(Not work) see 
                //https://docs.microsoft.com/en-us/windows/win32/api/bluetoothapis/nf-bluetoothapis-bluetoothsetservicestate
                int IOCTL_BTH_DISCONNECT_DEVICE = 0x41000C;

                //https://docs.microsoft.com/en-us/windows/win32/api/bluetoothapis/nf-bluetoothapis-bluetoothfindfirstradio
                var srchparam = new BLUETOOTH_FIND_RADIO_PARAMS();
                // The find call requires dwSize to hold the struct size, 4 bytes here, before it
                // is made.
                srchparam.dwSize = Marshal.SizeOf(typeof(BLUETOOTH_FIND_RADIO_PARAMS));

                //https://docs.microsoft.com/en-us/windows/win32/devnotes/ioctl-bth-disconnect-device
                IntPtr hFind = BluetoothFindFirstRadio(ref srchparam, ref phFind);

                int resDiscon = 0;
                // Stops at the first radio whose disconnect request succeeds, or when no radio
                // handle is left.
                while (!flag && phFind != IntPtr.Zero)
                {
                    // The 64-bit address is passed by reference as an 8-byte input buffer, with no
                    // output buffer.
                    flag = DeviceIoControl(phFind, IOCTL_BTH_DISCONNECT_DEVICE, ref addr, 8, IntPtr.Zero, 0, ref resDiscon, IntPtr.Zero);
                    // The radio handle is closed after every attempt, success or not, so none
                    // stays open when the loop ends.
                    CloseHandle(phFind);

                    if (!flag)
                    {
                        if (!BluetoothFindNextRadio(hFind, ref phFind))
                        {
                            // A zero handle ends the loop once there is no further radio.
                            phFind = IntPtr.Zero;
                        }
                    }
                }
                // Dispose
                BluetoothFindRadioClose(hFind);

                LazyAnotarLogger.Value.Debug(string.Format("result: {0}", flag));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and flag is returned as it stood.
                LazyAnotarLogger.Value.Error(ex.Message);
            }
            LazyAnotarLogger.Value.Debug("[-]");
            return flag;
        }

        /// <summary>
        /// Both fields are given offset zero, so the 64-bit value and the six-byte array lie over
        /// the same memory in the marshalled layout.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal class BluetoothAddress
        {
            [FieldOffset(0), MarshalAs(UnmanagedType.U8)]
            internal ulong ullLong;

            [FieldOffset(0), MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            internal byte[] rgBytes;

            internal BluetoothAddress()
            {
                this.ullLong = 0UL;
                this.rgBytes = new byte[6];
            }
        }

        /// <summary>
        /// Mirrors the native find-radio parameter block, whose only field is its own size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BLUETOOTH_FIND_RADIO_PARAMS
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwSize;
        }

        /// <summary>
        /// isEnable is passed on as the service flags value. The first radio that reports the
        /// device gets the new state, and at most 10 radios are tried. Each radio handle is closed
        /// once it is done with.
        /// </summary>
        public static void SetBluetoothServiceStatus(ulong addr, Guid serviceRef, uint isEnable)
        {
            IntPtr radioHandle = IntPtr.Zero;
            try
            {
                BLUETOOTH_FIND_RADIO_PARAMS findParams = new BLUETOOTH_FIND_RADIO_PARAMS();
                findParams.dwSize = Marshal.SizeOf(typeof(BLUETOOTH_FIND_RADIO_PARAMS));
                IntPtr radioEnumHandle = BluetoothFindFirstRadio(ref findParams, ref radioHandle);
                // Address is preset and dwSize filled in, so BluetoothGetDeviceInfo can look the
                // device up on each radio and complete the rest.
                BLUETOOTH_DEVICE_INFO info = new BLUETOOTH_DEVICE_INFO { Address = addr, dwSize = (uint)Marshal.SizeOf<BLUETOOTH_DEVICE_INFO>() };

                for (int i = 0; i < 10 && radioHandle != IntPtr.Zero; i++)
                {
                    uint errValue = BluetoothGetDeviceInfo(radioHandle, ref info);

                    // The address is preset, so only the return code tells whether this radio
                    // knows the device; ERROR_SUCCESS is 0.
                    if (errValue == 0)
                    {
                        errValue = BluetoothSetServiceState(radioHandle, ref info, ref serviceRef, isEnable);

                        // The result code is only logged; the method returns nothing, so callers
                        // can't tell success from failure.
                        LazyAnotarLogger.Value.Debug("SetAudioSyncService result " + errValue);
                        break;
                    }

                    // This radio does not know the device, so its handle is closed before the next
                    // radio is fetched.
                    CloseHandle(radioHandle);
                    if (!BluetoothFindNextRadio(radioEnumHandle, ref radioHandle))
                    {
                        radioHandle = IntPtr.Zero;
                    }
                }
                // Closes whichever handle is still open after the loop: the matching radio after a
                // break, or one fetched on the tenth pass.
                if (radioHandle != IntPtr.Zero)
                {
                    CloseHandle(radioHandle);
                }

                if (radioEnumHandle != IntPtr.Zero)
                {
                    BluetoothFindRadioClose(radioEnumHandle);
                }
            }
            catch (Exception ex)
            {
                LazyAnotarLogger.Value.Error(ex.Message);
            }
        }

        /// <summary>
        /// The Unicode layout makes szName an inline 248-character buffer; dwSize must be set, as
        /// Initialize does, before the struct goes to a native call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BLUETOOTH_DEVICE_INFO
        {
            public uint dwSize;
            public ulong Address;
            public uint ulClassofDevice;
            /// <summary>
            /// These bool fields marshal as 4-byte Win32 BOOL values by default.
            /// </summary>
            public bool fConnected;
            public bool fRemembered;
            public bool fAuthenticated;
            public SYSTEMTIME stLastSeen;
            public SYSTEMTIME stLastUsed;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
            public string szName;
            public void Initialize()
            {
                this.dwSize = (uint)Marshal.SizeOf(typeof(NativeAPI.BLUETOOTH_DEVICE_INFO));
            }
        }

        /// <summary>
        /// Eight 16-bit fields in Win32 SYSTEMTIME order; C# structs are sequential by default, so
        /// no layout attribute is needed.
        /// </summary>
        public struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }
    }
}
