/*
 * Stand-in for the Windows Phone 7.1 runtime: Microsoft.Phone. The WebBrowser is a renderer and is
 * not rebuilt: it has no script engine, writes each navigation and script call on standard output,
 * and its page's window.external.notify is the host-side Notify. The tasks write what they would
 * open; the device is one fixed stand-in phone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation
    {
        None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34
    }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation) { Orientation = orientation; }
        public PageOrientation Orientation { get; private set; }
    }

    public class NotifyEventArgs : EventArgs
    {
        public string Value { get; internal set; }
    }

    public class NavigatingEventArgs : EventArgs { }

    public class PhoneApplicationFrame : ContentControl { }

    public class PhoneApplicationPage : ContentControl
    {
        public Shell.IApplicationBar ApplicationBar { get; set; }
        public event EventHandler<CancelEventArgs> BackKeyPress;
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        /// <summary>Host side: the user presses the back key; tells whether a handler cancelled it.</summary>
        public bool PressBackKey()
        {
            CancelEventArgs e = new CancelEventArgs();
            if (BackKeyPress != null) BackKeyPress(this, e);
            return e.Cancel;
        }

        /// <summary>Host side: the phone turns.</summary>
        public void ChangeOrientation(PageOrientation orientation)
        {
            if (OrientationChanged != null) OrientationChanged(this, new OrientationChangedEventArgs(orientation));
        }
    }

    public class WebBrowser : Control
    {
        /// <summary>What the stand-in's pages read as navigator.userAgent.</summary>
        public const string UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows Phone OS 7.5; Trident/5.0; IEMobile/9.0; StandIn; Phone)";

        public bool IsScriptEnabled { get; set; }
        public event EventHandler<NavigatingEventArgs> Navigating;
        public event LoadCompletedEventHandler LoadCompleted;
        public event EventHandler<NotifyEventArgs> ScriptNotify;

        public void Navigate(Uri uri) { Load(uri, uri.ToString()); }

        /// <summary>
        /// postData and additionalHeaders are ignored, and the page loads as a plain navigation.
        /// The real control sends them with the request.
        /// </summary>
        public void Navigate(Uri uri, byte[] postData, string additionalHeaders) { Load(uri, uri.ToString()); }

        public void NavigateToString(string html) { Load(null, html); }

        /// <summary>Raises Navigating now and LoadCompleted on the UI thread; a null uri is a page given as text.</summary>
        private void Load(Uri uri, string page)
        {
            Console.WriteLine("navigate " + page);
            if (Navigating != null) Navigating(this, new NavigatingEventArgs());
            Dispatcher.BeginInvoke(() =>
            {
                if (LoadCompleted != null) LoadCompleted(this, new NavigationEventArgs(uri));
            });
        }

        /// <summary>
        /// Always returns null after writing the call. The real control runs the named script
        /// function in the page and returns its result.
        /// </summary>
        public object InvokeScript(string scriptName, params string[] args)
        {
            Console.WriteLine("script " + scriptName + " " + string.Join(" ", args));
            return null;
        }

        /// <summary>Host side: the page calls window.external.notify(value).</summary>
        public void Notify(string value)
        {
            if (ScriptNotify != null) ScriptNotify(this, new NotifyEventArgs { Value = value });
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; private set; }
    }

    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);
}

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
    }

    public class ApplicationBar : IApplicationBar
    {
        public bool IsVisible { get; set; } = true;
    }

    public static class SystemTray
    {
        public static bool IsVisible { get; set; } = true;
    }
}

namespace Microsoft.Phone.Tasks
{
    public class WebBrowserTask
    {
        public Uri Uri { get; set; }
        public void Show() { Console.WriteLine("web browser task " + Uri); }
    }

    public class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }
        public void Show() { Console.WriteLine("marketplace detail task " + ContentIdentifier); }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        private static readonly Dictionary<string, object> phone = new Dictionary<string, object>
        {
            { "DeviceName", "StandInPhone" },
            { "DeviceManufacturer", "StandIn" },
            { "DeviceUniqueId", new byte[] { 0x5a, 0x11, 0x3c, 0x42, 0x07, 0x9e, 0x21, 0xd4, 0x60, 0x0b, 0x8f, 0x33, 0x1a, 0x7c, 0xe2, 0x95, 0x48, 0x0d, 0xb6, 0x27 } },
            { "DeviceTotalMemory", 536870912L },
            { "DeviceFirmwareVersion", "1.0.0.0" },
            { "DeviceHardwareVersion", "1.0.0.0" }
        };

        public static object GetValue(string propertyName) { return phone[propertyName]; }
    }

    public static class UserExtendedProperties
    {
        /// <summary>No account is signed in.</summary>
        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            // Every property is missing here, whatever its name. On a phone the real class can
            // answer for the signed-in account.
            propertyValue = null;
            return false;
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType { None, Ethernet, Wireless80211, MobileBroadbandGsm, MobileBroadbandCdma }

    public static class NetworkInterface
    {
        public static NetworkInterfaceType NetworkInterfaceType
        {
            // Reports Ethernet whenever the host has any network and None otherwise, never
            // Wireless80211 or mobile broadband. The real property gives the phone's actual
            // interface type.
            get { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? NetworkInterfaceType.Ethernet : NetworkInterfaceType.None; }
        }
    }
}
