/*
 * Collects device, screen, locale, time-zone and OS details as strings through static getters.
 * Most getters cache their result in a static field and treat an empty string as not yet fetched,
 * so a source that yields an empty value is read again on the next call. GetDeviceModel and
 * IsEmulator build on the cached GetDeviceName, and GetDeviceUniqueId builds on IsEmulator. The
 * firmware and hardware version getters keep no cache.
 */
using System;
using System.Net.NetworkInformation;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Data.Linq.Mapping;
 
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Globalization;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    class DeviceInfo
    {
        static string _deviceScreen = string.Empty;
        static string _deviceUserID = string.Empty;
        static string _deviceUniqueID = string.Empty;
        static string _deviceManufacturer = string.Empty;
        static string _deviceName = string.Empty;
        static string _deviceMemory = string.Empty;
        static string _deviceModel = string.Empty;
        static string _deviceScreenWidth = string.Empty;
        static string _deviceScreenHeight = string.Empty;
        static string _deviceCPU = string.Empty;
        static string _languageCountrycode = string.Empty;
        static string _deviceGMT = string.Empty;
        static string _deviceOSVersion = string.Empty;

        public static string GetDeviceCPU()
        {
            // The CPU value is not read from the platform; the first call stores the fixed string
            // "1000" and later calls return it.
            if (_deviceCPU.Equals(string.Empty)) _deviceCPU = "1000";

            return _deviceCPU;
        }

        public static string GetLanguageAndCountryCode()
        {            
            // The culture name, for example "en-US", is read once and kept even if the current
            // culture changes later.
            if (_languageCountrycode.Equals(string.Empty)) _languageCountrycode = System.Globalization.CultureInfo.CurrentCulture.Name;

            return _languageCountrycode;
        }

        public static string GetDeviceGMT()
        {
            if (_deviceGMT.Equals(string.Empty))
            {
                // Uses the zone's base offset, so daylight saving time is not included. Invariant
                // formatting keeps a dot as the decimal separator: UTC-3:30 gives TotalHours -3.5
                // and the string "-3.5", UTC+8 gives "+8", and a zero offset takes the first
                // branch and gives "+0".
                TimeZoneInfo localZone = TimeZoneInfo.Local;

                if (localZone.BaseUtcOffset >= TimeSpan.Zero)
                {
                    _deviceGMT += "+" + localZone.BaseUtcOffset.TotalHours.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    _deviceGMT += "-" + Math.Abs(localZone.BaseUtcOffset.TotalHours).ToString(CultureInfo.InvariantCulture);
                }
            }

            return _deviceGMT;
        }
        
        public static string GetDeviceScreenWidth()
        {
            // The width is formatted with the current culture, and the value read on the first
            // call is kept even if the root visual's size changes later.
            if (_deviceScreenWidth.Equals(string.Empty)) _deviceScreenWidth = Application.Current.RootVisual.RenderSize.Width.ToString();

            return _deviceScreenWidth;
        }

        public static string GetDeviceScreenHeight()
        {
            if (_deviceScreenHeight.Equals(string.Empty)) _deviceScreenHeight = Application.Current.RootVisual.RenderSize.Height.ToString();

            return _deviceScreenHeight;
        }
        
        //生成设备屏幕分辨率
        public static string GetDeviceScreen()
        {
            if (_deviceScreen.Equals(string.Empty))
            {
                // This string is cached apart from the width and height getters. For example, a
                // size of 480 by 800 gives "(480;800;1.0)".
                Size renderSize = Application.Current.RootVisual.RenderSize;

                _deviceScreen = "("+ renderSize.Width.ToString() + ";" + renderSize.Height.ToString() + ";1.0)";
            }

            return _deviceScreen;
        }

        /// <summary>
        /// Combines the name and the manufacturer, each from its own cached getter. For example,
        /// name "N" and manufacturer "M" give "N(M)".
        /// </summary>
        public static string GetDeviceModel()
        {
            //生成设备机型
            if (_deviceModel.Equals(string.Empty)) _deviceModel = DeviceInfo.GetDeviceName() + "(" + DeviceInfo.GetDeviceManufacturer() + ")";

            return _deviceModel;
        }

        public static bool IsEmulator()
        {
            // A device counts as an emulator when its cached name contains "DeviceEmulator"
            // anywhere.
            int index = GetDeviceName().IndexOf("DeviceEmulator");
            if (index != -1)
                return true;
            
            return false;
        }
        
        public static string GetDeviceOSVersion()
        {
            if (_deviceOSVersion.Equals(string.Empty))
            {               
                OperatingSystem os = Environment.OSVersion;
                //创建变量以储存版本资料
                Version version = os.Version;

                _deviceOSVersion = version.ToString();
            }

            return _deviceOSVersion;
        }

        public static string GetUserID()
        {
            if (_deviceUserID.Equals(string.Empty))
            {
                object anidObject = new object();
                // If the ANID property is absent, nothing is cached and the lookup is tried again
                // on the next call. A null value returns an empty string without caching.
                if (Microsoft.Phone.Info.UserExtendedProperties.TryGetValue("ANID", out anidObject))
                {
                    if (anidObject == null)
                    {
                        return string.Empty;
                    }
                    _deviceUserID = anidObject as string;
                    // Keeps 32 characters starting at index 2, so the stored string must be at
                    // least 34 characters long or Substring throws ArgumentOutOfRangeException.
                    _deviceUserID = _deviceUserID.Substring(2, 32);
                }
            }
            return _deviceUserID;
        }

        public static string GetDeviceUniqueId()
        {
            if (_deviceUniqueID.Equals(string.Empty))
            {
                // Emulators get a fixed string of fifteen zeros in place of the platform
                // identifier.
                if (true == IsEmulator())
                {
                    _deviceUniqueID = "000000000000000";
                }
                else
                {
                    byte[] deviceIdByte = Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceUniqueId") as byte[];
                    // The raw ID bytes are Base64 encoded. For example, 20 bytes give 4 ×
                    // ceil(20/3) = 28 characters.
                    _deviceUniqueID = Convert.ToBase64String(deviceIdByte);
                }
            }

            return _deviceUniqueID;
        }

        public static string GetDeviceManufacturer()
        {
            if (_deviceManufacturer.Equals(string.Empty)) _deviceManufacturer = Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceManufacturer").ToString();

            return _deviceManufacturer;
        }

        public static string GetDeviceName()
        {
            if (_deviceName.Equals(string.Empty)) _deviceName = Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceName").ToString();

            return _deviceName;
        }

        public static string GetDeviceFirmwareVersion()
        {
            // This value is read from the platform on every call and is never cached.
            return Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceFirmwareVersion").ToString();
        }

        public static string GetDeviceHardwareVersion()
        {
            return Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceHardwareVersion").ToString();
        }

        public static string GetDeviceTotalMemory()
        {
            if (_deviceMemory.Equals(string.Empty))
            {
                // The property value must parse as a uint or Convert throws. Integer division by
                // 1000 drops the remainder, so 268435456 gives "268435".
                uint totalMem = Convert.ToUInt32(Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceTotalMemory").ToString());
                _deviceMemory = (totalMem / 1000).ToString();
            }
            return _deviceMemory;
        }
    }
}
