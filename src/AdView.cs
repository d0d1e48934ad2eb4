/*
 * Hosts a web-based ad inside a Windows Phone control and drives its whole life cycle from startup
 * to teardown. When the control loads, its template browser shows a stub page that reports the
 * user agent through ScriptNotify, and that first message calls RealStart. RealStart validates the
 * setup, registers the position with the shared AdManager and starts network detection on a pool
 * thread. The result is marshalled back to the dispatcher to pick a server, then registers (or
 * reuses a cached URL) and navigates the browser to the ad URL. After that, every ScriptNotify
 * message is a command looked up in _dict, whose handlers answer the page by eval'ing JavaScript
 * callbacks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Controls.Primitives;
using System.Net;
using System.IO;
using System.Windows.Threading;
using PelraLor.Ads.WindowsPhone7.WPF;
using Microsoft.Phone.Net.NetworkInformation;
using System.Threading;
using Microsoft.Phone.Info;
using PelraLor.Extensions;
using System.Text;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    /// <summary>
    /// The control gets its look from the default style keyed on AdView, so the named parts read in
    /// SetTemplate must exist in that template. Most members touch UI objects and are expected to
    /// run on the dispatcher thread; background work always hops back with Dispatcher.BeginInvoke.
    /// </summary>
    public class AdView : System.Windows.Controls.Control
    {
        #region constants

        /// <summary>
        /// Sent as the pv parameter in both the registration URL and the ad request URL.
        /// </summary>
        private const String PV_VERSION = "2.1.7.1191";

        private const String SERVER_DEVELOP = "http://203.0.113.7/ssa/";

        private const String SERVER_ALPHA = "http://203.0.113.7/cs2/";

        private const String SERVER_BETA = "http://203.0.113.179/cs2/";

        /// <summary>
        /// SelectServer chooses the three IDC bases in order for _nowServerIndex 0, 1 and 2. Regist
        /// appends the application ID directly after the trailing slash.
        /// </summary>
        private const String SERVER_IDC1 = "http://appsrv1.service-a.example/cs2/";

        private const String SERVER_IDC2 = "http://appsrv1.service-b.example/cs2/";

        private const String SERVER_IDC3 = "http://appsrv1.service-c.example/cs2/";

        /// <summary>
        /// Lower and upper bounds for the AdInterval setter. For example, a value of 5 is stored as
        /// 20 and a value of 900 is stored as 600.
        /// </summary>
        private const Int32 REFRESH_SECONDS_MIN = 20;

        private const Int32 REFRESH_SECONDS_MAX = 600;

        /// <summary>
        /// Compared with the url field of the registration reply and persisted as the client
        /// status. Once stored, CheckUseable fails, so later RealStart calls stop at their first
        /// check.
        /// </summary>
        private const String NO_AD_ALWAYS = "444";

        /// <summary>
        /// Also matched against the registration reply and persisted, but CheckUseable does not
        /// look at it, so the next start tries again.
        /// </summary>
        private const String NO_AD_THISTIME = "000";

        /// <summary>
        /// Delay used by reRequest before moving to the next server: 3 seconds becomes a 3000 ms
        /// timer interval.
        /// </summary>
        private const Int32 REREQUEST_AFTER_SECONDS = 3;

        #endregion

        #region static member variables

        /// <summary>
        /// Process-wide. Only the first SetApplicationID call that finds it still empty writes it.
        /// A non-empty resource_textblock_app_id takes precedence when GetApplicationID is called.
        /// </summary>
        private static String global_static_application_id = String.Empty;

        /// <summary>
        /// Filled from the APP_ID TextBlock resource each time any AdView loads. Because it is
        /// static, the last loaded view's value applies to all instances.
        /// </summary>
        private static String resource_textblock_app_id = String.Empty;
 
        /// <summary>
        /// These static targeting values are shared by every AdView and read at each DoRequest.
        /// Each one is appended only when it differs from its initial value: an empty string, age
        /// 0, Unknown gender, DateTime.MinValue, or a coordinate of 0.
        /// </summary>
        private static String global_static_keywords = String.Empty;

        private static short global_static_userage = 0;

        private static UserGenderType global_static_usergender = UserGenderType.Unknown;

        private static DateTime global_static_userbirthday = DateTime.MinValue;

        private static String global_static_userwork = String.Empty;

        private static String global_static_userfavor = String.Empty;

        private static String global_static_city = String.Empty;

        private static String global_static_postalcode = String.Empty;

        /// <summary>
        /// A latitude or longitude of exactly 0 is treated as unset and omitted from the request,
        /// so a position on the equator or prime meridian is not sent for that axis.
        /// </summary>
        private static Double global_static_latitude = 0; 

        private static Double global_static_longitude = 0;

        /// <summary>
        /// Created lazily by the first AdView and then shared by all of them. It tracks allowed ad
        /// positions, caches the login URL returned by registration, and broadcasts fullscreen
        /// state.
        /// </summary>
        private static AdManager _adManager = null;
        
        #endregion

        #region properties
        
        /// <summary>
        /// The control is resized only when the AdSize CLR setter runs. The registered default
        /// alone does not change Width or Height.
        /// </summary>
        public static readonly DependencyProperty AdSizeProperty = DependencyProperty.Register(
            "AdSize",
            typeof(AdSizeType),
            typeof(AdView),
            new PropertyMetadata(AdSizeType.AdSizeDefault)
        );
        
        /// <summary>
        /// Registered without metadata, so the default is null. RealStart refuses to start while it
        /// is null.
        /// </summary>
        public static readonly DependencyProperty AdPositionIDProperty = DependencyProperty.Register(
            "AdPositionID",
            typeof(String),
            typeof(AdView),
            null
        );
        
        /// <summary>
        /// Defaults to true. It controls the db flag sent at registration and whether event
        /// descriptions reach AdViewEvent subscribers.
        /// </summary>
        public static readonly DependencyProperty IsDebugModeProperty = DependencyProperty.Register(
            "IsDebugMode",
            typeof(Boolean),
            typeof(AdView),
            new PropertyMetadata(true)
        );
        
        /// <summary>
        /// Registered under the name "AdInterval" with a default of 60 seconds. The clamping lives
        /// only in the CLR setter.
        /// </summary>
        public static readonly DependencyProperty AdRefreshPerSecondsProperty = DependencyProperty.Register(
            "AdInterval",
            typeof(Int32),
            typeof(AdView),
            new PropertyMetadata(60)
        );
        
        /// <summary>
        /// Defaults to the random type. DoRequest replaces the random type with a concrete one the
        /// first time it builds a URL.
        /// </summary>
        public static readonly DependencyProperty AdAnimationProperty = DependencyProperty.Register(
            "AdAnimation",
            typeof(AdAnimationType),
            typeof(AdView),
            new PropertyMetadata(AdAnimationType.AdAnimationRandom)
        );
        
        /// <summary>
        /// Private size values kept alongside the control size. They are zeroed whenever the
        /// application's root visual is a PhoneApplicationFrame.
        /// </summary>
        private static readonly DependencyProperty LogoWidthProperty = DependencyProperty.Register(
            "LogoWidth",
            typeof(Double),
            typeof(AdView),
            null
        );
        
        private static readonly DependencyProperty LogoHeightProperty = DependencyProperty.Register(
            "LogoHeight",
            typeof(Double),
            typeof(AdView),
            null
        );

        #endregion

        #region methods
        
        /// <summary>
        /// First write wins: once the static ID is non-empty, later calls are ignored. Passing an
        /// empty string leaves it open for a later call.
        /// </summary>
        public static void SetApplicationID(String applicationID)
        {
            if (global_static_application_id.Equals(String.Empty))
            {
                global_static_application_id = applicationID;
            }
        }

        /// <summary>
        /// Prefers the ID from the APP_ID resource and falls back to the one passed to
        /// SetApplicationID. An empty result makes RealStart stop.
        /// </summary>
        private String GetApplicationID()
        {
            if (!resource_textblock_app_id.Equals(String.Empty))
            {
                return resource_textblock_app_id;
            }

            return global_static_application_id;
        }

        /// <summary>
        /// This setter and the ones below overwrite shared static state. The new value is used by
        /// the next DoRequest of any AdView.
        /// </summary>
        public static void SetKeywords(String Keywords)
        {
            global_static_keywords = Keywords;
        }

        public static void SetUserAge(short userAge)
        {
            global_static_userage = userAge;
        }

        public static void SetUserGender(UserGenderType userGender)
        {
            global_static_usergender = userGender;
        }

        public static void SetUserBirthday(DateTime userBirthday)
        {
            global_static_userbirthday = userBirthday;
        }

        public static void SetUserWork(String userWork)
        {
            global_static_userwork = userWork;
        }

        public static void SetUserFavor(String userFavor)
        {
            global_static_userfavor = userFavor;
        }

        public static void SetCity(String city)
        {
            global_static_city = city;
        }

        public static void SetPostalcode(String postalcode)
        {
            global_static_postalcode = postalcode;
        }

        public static void SetLatitude(Double latitude)
        {
            global_static_latitude = latitude;
        }

        public static void SetLongitude(Double longitude)
        {
            global_static_longitude = longitude;
        }

        /// <summary>
        /// Raised by CheckCurrentNetworkType on a thread-pool thread, not on the dispatcher.
        /// MyDetectNetworkType subscribes to it so that it can run again once the network type is
        /// known.
        /// </summary>
        private event EventHandler NetworkInterfaceTypeChanged;

        #endregion

        public AdView()
        { 
            // Only wires events and the style key. All network work waits until the template
            // browser has loaded and reported back.
            this.Initialize();
        }
            
        #region public variables

        [System.ComponentModel.Description("AD Size Type")]
        [System.ComponentModel.Category("AdView")]
        public AdSizeType AdSize
        {
            get
            {
                return (AdSizeType)this.GetValue(AdSizeProperty);
            }
            // Stores the enum value and then sets the matching pixel size. For example,
            // AdSize320x48 gives 320 by 48, and any unlisted value, including the default, falls
            // back to 480 by 72. The logo size then copies the new control size.
            set
            {
                this.SetValue(AdSizeProperty, value);
                switch (value)
                {
                    case AdSizeType.AdSize176x27:
                        this.SetWidth(176);
                        this.SetHeight(27);
                        break;
                    case AdSizeType.AdSize240x36:
                        this.SetWidth(240);
                        this.SetHeight(36);
                        break;
                    case AdSizeType.AdSize320x48:
                        this.SetWidth(320);
                        this.SetHeight(48);
                        break;
                    case AdSizeType.AdSize360x54:
                        this.SetWidth(360);
                        this.SetHeight(54);
                        break;
                    case AdSizeType.AdSize480x72:
                        this.SetWidth(480);
                        this.SetHeight(72);
                        break;
                    case AdSizeType.AdSize640x96:
                        this.SetWidth(640);
                        this.SetHeight(96);
                        break;
                    default:
                        this.SetWidth(480);
                        this.SetHeight(72);
                        break;
                }

                this.LogoWidth = this.Width;
                this.LogoHeight = this.Height;
            }
        }

        /// <summary>
        /// Hides the base Width rather than overriding it, so the getter and setter behave like the
        /// base property. Code holding a FrameworkElement reference bypasses this member entirely.
        /// </summary>
        public new Double Width
        {
            get
            {
                return base.Width;
            }
            set
            {
                base.Width = value;
            }
        }

        /// <summary>
        /// Writes the base property directly; AdSize and HandleSizeChange use it to resize the
        /// control.
        /// </summary>
        private void SetWidth(Double value)
        {
            base.Width = value;
        }

        public new Double Height
        {
            get
            {
                return base.Height;
            }
            set
            {
                base.Height = value;
            }
        }
        private void SetHeight(Double value)
        {
            base.Height = value;
        }

        [System.ComponentModel.Description("AD position ID")]
        [System.ComponentModel.Category("AdView")]
        public String AdPositionID
        {
            get
            {
                return (String)this.GetValue(AdPositionIDProperty);
            }
            set
            {
                this.SetValue(AdPositionIDProperty, value);
            }
        }

        [System.ComponentModel.Description("Is debug mode or release mode ?")]
        [System.ComponentModel.Category("AdView")]
        public Boolean IsDebugMode
        {
            get
            {
                return (Boolean)this.GetValue(IsDebugModeProperty);
            }
            set
            {
                this.SetValue(IsDebugModeProperty, value);
            }
        }

        [System.ComponentModel.Description("refresh AD after the seconds")]
        [System.ComponentModel.Category("AdView")]
        public Int32 AdInterval
        {
            get
            {
                return (Int32)this.GetValue(AdRefreshPerSecondsProperty);
            }
            // Clamps into [REFRESH_SECONDS_MIN, REFRESH_SECONDS_MAX] before storing. For example,
            // 45 is kept, while 700 is stored as 600.
            set
            {
                if (value < REFRESH_SECONDS_MIN)
                {
                    this.SetValue(AdRefreshPerSecondsProperty, REFRESH_SECONDS_MIN);
                }
                else if (value > REFRESH_SECONDS_MAX)
                {
                    this.SetValue(AdRefreshPerSecondsProperty, REFRESH_SECONDS_MAX);
                }
                else
                {
                    this.SetValue(AdRefreshPerSecondsProperty, value);
                }
            }
        }

        [System.ComponentModel.Description("AD animation type")]
        [System.ComponentModel.Category("AdView")]
        public AdAnimationType AdAnimation
        {
            get
            {
                return (AdAnimationType)this.GetValue(AdAnimationProperty);
            }
            set
            {
                this.SetValue(AdAnimationProperty, value);
            }
        }
        
        /// <summary>
        /// Because this hides rather than overrides the base member, the on-screen callback fires
        /// only when Visibility is set through an AdView-typed reference. The page is told first (1
        /// for Visible, 0 otherwise) and the base value is changed afterwards.
        /// </summary>
        public new System.Windows.Visibility Visibility
        {
            get
            {
                return base.Visibility;
            }
            set
            {
                JSCallbackOnScreenStatus(value == System.Windows.Visibility.Visible);
                base.Visibility = value;
            }
        }
        
        private Double LogoWidth
        {
            set
            {
                this.SetValue(LogoWidthProperty, value);
            }

            get
            {
                return (Double)this.GetValue(LogoWidthProperty);
            }
        }
        
        private Double LogoHeight
        {
            set
            {
                this.SetValue(LogoHeightProperty, value);
            }

            get
            {
                return (Double)this.GetValue(LogoHeightProperty);
            }
        }

        /// <summary>
        /// Signature for AdViewEvent, which AdViewEventNotify raises for new-ad and invalid-ad
        /// outcomes.
        /// </summary>
        public delegate void AdViewEventChanged(object sender, AdViewEventArgs args);

        public event AdViewEventChanged AdViewEvent;

        /// <summary>
        /// Signature for AdViewFullscreenEvent, raised when an overlay first covers the screen and
        /// when the last one closes.
        /// </summary>
        public delegate void AdViewFullscreenEventChanged(object sender, AdViewFullscreenEventArgs args);

        public event AdViewFullscreenEventChanged AdViewFullscreenEvent;
        
        #endregion

        #region private variables
        /// <summary>
        /// True until the first ScriptNotify arrives. That first message is the user agent from the
        /// stub page, and it triggers RealStart instead of command dispatch. Both AdView_Loaded and
        /// the browser's Loaded event reset it.
        /// </summary>
        private Boolean _isFirstTime = true;

        /// <summary>
        /// Cache for GetCS; it is computed once per instance.
        /// </summary>
        private String _cs = String.Empty;

        /// <summary>
        /// Download rate in bytes per second set by CalculateSpeed. DoRequest sends it as psp once
        /// and then clears it; register_Completed clears it when the reply has no spc field.
        /// </summary>
        private String _speed = String.Empty;
        
        /// <summary>
        /// Name of the page function called at the midpoint of the flip animation.
        /// </summary>
        private String _strJavascriptCallbackAnimation = String.Empty;

        /// <summary>
        /// Name of the page function that Invoke calls with a popup error code.
        /// </summary>
        private String _strJavascriptCallbackOpenPopupView = String.Empty;

        /// <summary>
        /// Name of the page function that receives every video status change reported through
        /// Invoke.
        /// </summary>
        private String _strJavascriptCallbackVideo = String.Empty;
        
        /// <summary>
        /// Per-instance despite the constant-style name. It starts at SERVER_ALPHA, and
        /// SelectServer overwrites it before any registration request is built.
        /// </summary>
        private String SERVER_CURRENT = SERVER_ALPHA;

        /// <summary>
        /// User agent captured from the first ScriptNotify. GetUserAgent returns it when non-empty.
        /// </summary>
        private String _ua = String.Empty;
        
        private PopupPolicy _thePopupPolicy = PopupPolicy.PopupPolicyOnlyWebview;
        
        /// <summary>
        /// Only Invoke and _popupView_Closed change this. The video handlers compare it by enum
        /// order to decide which commands are still allowed.
        /// </summary>
        private VideoStatus _videoStatus = VideoStatus.VideoStatusNone;
        
        /// <summary>
        /// Network code sent as nt. It stays empty until MyDetectNetworkType maps a recognised
        /// interface type.
        /// </summary>
        private String _strNetworkType = String.Empty;

        /// <summary>
        /// Time when the registration body read started. The read loop and CalculateSpeed both
        /// measure against it.
        /// </summary>
        private TimeSpan _timeStart;

        private Microsoft.Phone.Controls.WebBrowser _theBrowser;

        private Canvas _theContainer;

        private Popup _popupEmbeddedBrowser;

        /// <summary>
        /// Blocks a second embedded browser while one is open; the popup's Closed handler clears
        /// it.
        /// </summary>
        private Boolean _isEmbeddedBrowserOpen;

        private Popup _popupView;

        /// <summary>
        /// Blocks a second popup view. The video handlers also require it to be true.
        /// </summary>
        private Boolean _isPopupViewOpen;

        /// <summary>
        /// True only after AdManager accepted this position in RealStart. Unloaded uses it to
        /// decide whether to release the position.
        /// </summary>
        private Boolean _isValidAdPositionID;

        /// <summary>
        /// Index of the server to try next. Each refresh cycle resets it to 0 and each retry
        /// increments it; past 2, SelectServer does nothing.
        /// </summary>
        private int _nowServerIndex;

        /// <summary>
        /// Records which overlays are open and in what order. The back-key handler uses it to
        /// decide what to close.
        /// </summary>
        private PopupSequence _popupSequence;

        /// <summary>
        /// Pending retry timer. Starting a new cycle stops and discards it, and its own tick
        /// discards it before the next attempt.
        /// </summary>
        private DispatcherTimer _timerForRerequest;

        /// <summary>
        /// The page whose OrientationChanged this view subscribed to in AdView_Loaded, kept so
        /// Unloaded can unsubscribe.
        /// </summary>
        private PhoneApplicationPage _currentPageForAd;

        /// <summary>
        /// Set by SkipCurrentFullscreenAd just before it closes the popup view.
        /// </summary>
        private Boolean _isSkippedByUserCurrentVideo;

        /// <summary>
        /// Set through Invoke once the popup reports that it is presented. While it is true, the
        /// back key is cancelled but the popup is not closed.
        /// </summary>
        private Boolean _isPopupViewDidPresent;

        private Image _theLogo;

        private ScrollViewer _theScrollViewer;

        /// <summary>
        /// Created in RealStart and stopped and nulled by DoRequest, so native refresh ends once
        /// the browser navigates to an ad; the interval is passed to the page as ri instead. While
        /// it is non-null, CheckIfNeedSelectServerAndRun lets a server selection proceed.
        /// </summary>
        private DispatcherTimer _timerForRefresh;

        /// <summary>
        /// Written on a pool thread by CheckCurrentNetworkType. MyDetectNetworkType branches on it.
        /// </summary>
        private Boolean _networkTypeLoaded;

        private NetworkInterfaceType _currentNetworkType;

        /// <summary>
        /// Lets AdView_Loaded force ApplyTemplate when OnApplyTemplate has not run yet, so the
        /// template parts exist before they are used.
        /// </summary>
        private Boolean _isApplyTemplate;

        #endregion

        #region Methods

        /// <summary>
        /// Marks the template as applied and then binds the named parts through SetTemplate.
        /// </summary>
        public override void OnApplyTemplate()
        {
            MyDebug.WriteLine("OnApplyTemplate");

            _isApplyTemplate = true;

            base.OnApplyTemplate();

            this.SetTemplate();
        }

        /// <summary>
        /// Looks up the named template parts; theBrowser and theLogo are used unchecked, so the
        /// template must supply them. The browser starts transparent at 480 by 72 until the page
        /// reports a size or a new ad. Inside a PhoneApplicationFrame the logo is hidden and
        /// zero-sized; otherwise it takes the control's size.
        /// </summary>
        private void SetTemplate()
        {
            _theContainer = GetTemplateChild("theContainer") as Canvas;
            _theBrowser = GetTemplateChild("theBrowser") as Microsoft.Phone.Controls.WebBrowser;
            _theScrollViewer = GetTemplateChild("theScrollViewer") as ScrollViewer;
            _theLogo = GetTemplateChild("theLogo") as Image;
            
            Canvas.SetLeft(_theBrowser, 0);
            Canvas.SetTop(_theBrowser, 0);

            // Scripting must be on: both the stub page's user-agent report and every later command
            // arrive through window.external.notify.
            _theBrowser.IsScriptEnabled = true;
            // The browser's Loaded event loads the stub page, which starts the whole startup
            // chain.
            _theBrowser.Loaded += this._theBrowser_Loaded;
            _theBrowser.ScriptNotify += this._theBrowser_ScriptNotify;

            _theBrowser.Width = 480;
            _theBrowser.Height = 72;
            _theBrowser.Opacity = 0;
            
            PhoneApplicationFrame rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
            if (rootFrame != null)
            {
                _theLogo.Opacity = 0;
                this.LogoWidth = 0;
                this.LogoHeight = 0;
            }
            else
            {
                this.LogoWidth = this.Width;
                this.LogoHeight = this.Height;
            }
        }

        /// <summary>
        /// Creates the shared AdManager on first use and sets the style key. Loaded and Unloaded
        /// are hooked so that setup and teardown follow the control's presence in the visual tree.
        /// </summary>
        private void Initialize()
        {
            MyDebug.WriteLine("Initialize");

            if (_adManager == null)
            {
                _adManager = new AdManager();
            }

            this.DefaultStyleKey = typeof(AdView);

            this.Loaded += this.AdView_Loaded;
            
            this.Unloaded += this.AdView_Unloaded;
        }

        /// <summary>
        /// Reverses what loading set up. It tells the page the ad is off screen, releases the
        /// position only if it was accepted, unsubscribes from orientation changes, and stops the
        /// refresh timer so no new cycle starts.
        /// </summary>
        private void AdView_Unloaded(object sender, RoutedEventArgs e)
        {
            JSCallbackOnScreenStatus(false);

            if(_isValidAdPositionID)
            {
                _adManager.DeleteAdposition(this);
            }

            if (_currentPageForAd != null)
            {
                _currentPageForAd.OrientationChanged -= this.PageForAd_OrientationChanged; 
            }

            if (_timerForRefresh != null)
            {
                _timerForRefresh.Stop();
                _timerForRefresh = null;
            }
        }

        /// <summary>
        /// Runs on every load, so a view that is unloaded and reloaded starts fresh. Overlay flags
        /// and the first-message flag are reset, the browser is hidden, and the command table is
        /// rebuilt.
        /// </summary>
        private void AdView_Loaded(object sender, RoutedEventArgs e)
        {
            MyDebug.WriteLine("AdView_Loaded..aaaaaaaaa");

            if (!_isApplyTemplate)
            {
                this.ApplyTemplate();
            }

            _isEmbeddedBrowserOpen = false;
            _isFirstTime = true;
            _isPopupViewOpen = false;
            
            _theBrowser.Opacity = 0;
            
            PrepareAllJavascriptHandles();

            PhoneApplicationFrame rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
            if (rootFrame != null)
            {
                _theLogo.Opacity = 0;
                this.LogoWidth = 0;
                this.LogoHeight = 0;
                
                // Subscribes to orientation changes of whichever page the frame currently shows,
                // which is the page Unloaded later unsubscribes from.
                _currentPageForAd = rootFrame.Content as PhoneApplicationPage;
                _currentPageForAd.OrientationChanged += this.PageForAd_OrientationChanged; 
            }

            // A TextBlock resource keyed APP_ID, when present, supplies the application ID and
            // overrides any value given to SetApplicationID.
            TextBlock theAppID = (TextBlock)Application.Current.Resources["APP_ID"];
            if (theAppID != null)
            {
                resource_textblock_app_id = theAppID.Text;

                MyDebug.WriteLine("app_id : " + resource_textblock_app_id);
            }
            else
            {
                MyDebug.WriteLine("not found resource app_id");
            }
        }
        
        /// <summary>
        /// The stub HTML calls window.external.notify with navigator.userAgent when it loads. The
        /// resulting ScriptNotify is the first message, so it becomes _ua and calls RealStart.
        /// </summary>
        private void _theBrowser_Loaded(object sender, RoutedEventArgs e)
        {
            MyDebug.WriteLine("_theBrowser_Loaded");
            _isFirstTime = true;

            String HTML = @"<!DOCTYPE HTML PUBLIC ""-//W3C//DTD HTML 4.01 Transitional//EN""><html><head><script language=""JavaScript"" type=""text/JavaScript"">function printUA() {window.external.notify(navigator.userAgent);}</script></head><body onload=""printUA();""><Center>PelraLor Ad</Center></body></html>";
            _theBrowser.NavigateToString(HTML);

            if (_theScrollViewer != null)
            {
                _theScrollViewer.Opacity = 0;
            }
        }

        /// <summary>
        /// The checks run in order, and each failure raises EVENT_INVALIDAD and returns before any
        /// timer is created: stored status of never-serve, empty application ID, null position ID,
        /// and a position refused by AdManager. On success, the refresh timer interval is
        /// AdInterval times 1000 ms (60 becomes 60000 ms), and the first cycle starts immediately
        /// without waiting for a tick.
        /// </summary>
        private void RealStart()
        {
            MyDebug.WriteLine("RealStart");

            if (!this.CheckUseable())
            {
                MyDebug.WriteLine("check useable not pass");
                AdViewEventNotify(AdViewEventCode.EVENT_INVALIDAD, "NO AD always");
                return;
            }

            if (this.GetApplicationID().Equals(String.Empty))
            {
                String strLog = "ApplicationID is null!";
                MyDebug.WriteLine(strLog);
                AdViewEventNotify(AdViewEventCode.EVENT_INVALIDAD, strLog);
                return;
            }

            if (this.AdPositionID == null)
            {
                String strLog = "AdPositionID is null!";
                MyDebug.WriteLine(strLog);
                AdViewEventNotify(AdViewEventCode.EVENT_INVALIDAD, strLog);
                return;
            }

            if (_adManager.IsAdpositionAllowed(this))
            {
                // Registration with AdManager happens before any network work; Unloaded relies on
                // _isValidAdPositionID to undo it.
                _adManager.AddAdposition(this);
                _isValidAdPositionID = true;
            }
            else
            {
                _isValidAdPositionID = false;

                String strLog = "PelraLorAdView AD position ID " + AdPositionID + " too many, not allowed!";
                MyDebug.WriteLine(strLog);
                AdViewEventNotify(AdViewEventCode.EVENT_INVALIDAD, strLog);
                return;
            }

            _timerForRefresh = new DispatcherTimer();
            _timerForRefresh.Interval = new TimeSpan(0, 0, 0, 0, this.AdInterval * 1000);
            _timerForRefresh.Tick += this._timerForRefresh_Tick;
            _timerForRefresh.Start();

            this.MyDetectNetworkTypeCover();
        }

        /// <summary>
        /// Each tick starts a new cycle from the first server, but only while the timer still
        /// exists, that is, before DoRequest has navigated.
        /// </summary>
        private void _timerForRefresh_Tick(object sender, EventArgs e)
        {
            this.MyDetectNetworkTypeCover();
        }

        /// <summary>
        /// Cancels any pending retry so that two cycles do not interleave. It resets the server
        /// index so every cycle begins at SERVER_IDC1, then detects the network type.
        /// </summary>
        private void MyDetectNetworkTypeCover()
        {
            if (_timerForRerequest != null)
            {
                _timerForRerequest.Stop();
                _timerForRerequest = null;
            }

            _nowServerIndex = 0;
            this.MyDetectNetworkType();
        }

        /// <summary>
        /// May be reached from a pool thread through NetworkInterfaceTypeChanged, so SelectServer
        /// is queued on the dispatcher. A null refresh timer means RealStart never succeeded or
        /// DoRequest already ran, and the call then does nothing.
        /// </summary>
        private void CheckIfNeedSelectServerAndRun()
        {
            if (_timerForRefresh != null)
            {
                MyDebug.WriteLine("need select server and run");
                base.Dispatcher.BeginInvoke(() =>
                {
                    this.SelectServer();
                });
            }
            else
            {
                MyDebug.WriteLine("not need select server, all ready start now");
            }
        }

        /// <summary>
        /// Maps index 0, 1 or 2 to a server base and returns silently for any higher index, so
        /// three failed attempts end the cycle until the next refresh tick. A login URL cached by
        /// AdManager skips registration and goes straight to DoRequest.
        /// </summary>
        private void SelectServer()
        {
            MyDebug.WriteLine("function SelectServer " + _nowServerIndex.ToString());

            switch (_nowServerIndex)
            {
                case 0:
                    SERVER_CURRENT = SERVER_IDC1;
                    break;

                case 1:
                    SERVER_CURRENT = SERVER_IDC2;
                    break;

                case 2:
                    SERVER_CURRENT = SERVER_IDC3;
                    break;

                default:
                    return;
            }

            String url = _adManager.GetLoginUrl();
            if (url.Equals(String.Empty))
            {
                MyDebug.WriteLine("local storage not have url, regest ");
                this.Regist();
            }
            else
            {
                MyDebug.WriteLine("use local storage url");
                this.DoRequest(url);
            }
        }

        /// <summary>
        /// On the first call, it subscribes a handler that calls this method again and starts the
        /// background query. When the query raises the event, the second pass finds
        /// _networkTypeLoaded true and maps the type: Ethernet and Wi-Fi to "3", GSM to "0", CDMA
        /// to "2". Any other type, such as no network, stops the chain without a request.
        /// </summary>
        private void MyDetectNetworkType()
        {
            if (_networkTypeLoaded == false)
            {
                MyDebug.WriteLine("regist network interface changed event");
                EventHandler handler = (object o, EventArgs e) =>
                {
                    this.MyDetectNetworkType();
                };
                this.NetworkInterfaceTypeChanged += handler;
                this.CheckCurrentNetworkType();
            }
            else
            {
                MyDebug.WriteLine("got network " + _currentNetworkType.ToString());
                switch (_currentNetworkType)
                {
                    case NetworkInterfaceType.Ethernet:
                    case NetworkInterfaceType.Wireless80211:
                        _strNetworkType = "3";
                        CheckIfNeedSelectServerAndRun();
                        break;

                    case NetworkInterfaceType.MobileBroadbandGsm:
                        _strNetworkType = "0";
                        CheckIfNeedSelectServerAndRun();
                        break;

                    case NetworkInterfaceType.MobileBroadbandCdma:
                        _strNetworkType = "2";
                        CheckIfNeedSelectServerAndRun();
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the network type on a pool thread and raises NetworkInterfaceTypeChanged from that
        /// same thread, so subscribers must marshal UI work back to the dispatcher.
        /// </summary>
        private void CheckCurrentNetworkType()
        {
            MyDebug.WriteLine("Thread pool start check currentNetworkType");
            ThreadPool.QueueUserWorkItem(o =>
            {
                _currentNetworkType = NetworkInterface.NetworkInterfaceType;

                _networkTypeLoaded = true;

                // raise event
                if (NetworkInterfaceTypeChanged != null)
                {
                    NetworkInterfaceTypeChanged(this, EventArgs.Empty);
                }
            });
        }

        /// <summary>
        /// Derives a name from the current page object's string form by swapping its last segment
        /// for "App". With the default ToString, "Foo.Views.MainPage" becomes "Foo.Views.App". A
        /// result with no dot, or no frame, yields an empty string.
        /// </summary>
        private String GetAppName()
        {
            PhoneApplicationFrame startPage = Application.Current.RootVisual as PhoneApplicationFrame;
            if (startPage != null)
            {
                String strFullType = startPage.Content.ToString();
                int nSplit = strFullType.LastIndexOf(".");
                if (nSplit != -1)
                {
                    String strEnd = strFullType.Substring(0, nSplit);
                    return (strEnd + ".App");

                }

                return String.Empty;
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Builds the registration GET URL as the current server, the application ID, then query
        /// parameters, each escaped with UpperCaseUrlEncode. The apn value prefers the stored name
        /// and falls back to GetAppName; it is omitted when both are empty. The millisecond value
        /// (0 to 999) varies the URL between calls. The request is started from a pool thread, and
        /// registCallback runs off the UI thread.
        /// </summary>
        private void Regist()
        {
            String strUrl = SERVER_CURRENT + this.GetApplicationID();
            strUrl += "?pos=" + UpperCaseUrlEncode(AdPositionID);
            strUrl += "&uid=" + UpperCaseUrlEncode(DeviceInfo.GetDeviceUniqueId());
            strUrl += "&cs=" + UpperCaseUrlEncode(this.GetCS());
            strUrl += "&nt=" + UpperCaseUrlEncode(_strNetworkType);
            strUrl += "&ua=" + UpperCaseUrlEncode(GetUserAgent());
            strUrl += "&db=" + UpperCaseUrlEncode(this.IsDebugMode ? "1" : "0");
            strUrl += "&os=3";
            strUrl += "&pv=" + UpperCaseUrlEncode(PV_VERSION);
            strUrl += "&fv=" + UpperCaseUrlEncode(LocalStorageHelper.GetLocalFrameVersion());
            String appName = LocalStorageHelper.GetAppName();
            if (appName == null || appName.Equals(String.Empty))
            {
                MyDebug.WriteLine("app name not in local storage");
                appName = GetAppName();
            }
            else
            {
                MyDebug.WriteLine("app name found in local storage");
            }
            if (appName != null && !appName.Equals(""))
            {
                strUrl += "&apn=" + UpperCaseUrlEncode(appName);
            }
            strUrl += "&millisecond=" + UpperCaseUrlEncode(System.DateTime.Now.Millisecond.ToString());
            
            MyDebug.WriteLine(strUrl);

            ThreadPool.QueueUserWorkItem(o =>
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(strUrl));
                request.BeginGetResponse(new AsyncCallback(this.registCallback), request);
            });
        }

        /// <summary>
        /// Runs on a background thread. A WebException from EndGetResponse, or any non-200 status,
        /// schedules reRequest on the dispatcher, which moves to the next server after
        /// REREQUEST_AFTER_SECONDS.
        /// </summary>
        private void registCallback(IAsyncResult asyncResult)
        {
            HttpWebRequest request;
            HttpWebResponse response;
            try
            {
                request = (HttpWebRequest)asyncResult.AsyncState;
                // Get the response
                response = (HttpWebResponse)request.EndGetResponse(asyncResult);
            }
            catch (WebException)
            {
                base.Dispatcher.BeginInvoke(() =>
                {
                    MyDebug.WriteLine("registCallback got WebException ");
                    reRequest();
                });
                return;
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                request.Abort();
                response.Close();
                base.Dispatcher.BeginInvoke(() =>{
                        MyDebug.WriteLine("response status code not OK");
                        reRequest();
                    });

                return;
            }

            // The request and response are released however the read ends, also when a header or
            // the read throws.
            try
            {
                // Header values tune the read loop. A missing header converts from null to 0,
                // which then defaults to 500 ms and to reading the whole declared length before
                // timing applies.
                long contentLength = response.ContentLength;
                int durationTime = Convert.ToInt32(response.Headers["x-st-duration"]);
                long noTimeMinLength = Convert.ToInt32(response.Headers["x-sm-length"]);

                if (durationTime == 0)
                {
                    durationTime = 500;
                }

                if (noTimeMinLength == 0)
                {
                    noTimeMinLength = contentLength;
                }

                _timeStart = new TimeSpan(DateTime.Now.Ticks);
                Stream dataStream = response.GetResponseStream();
                MemoryStream received = new MemoryStream();
                byte[] buffer = new byte[4096];
                int count = 0;
                int bytesReceived = 0;
                // Reads in chunks of up to 4096 bytes, never past a known ContentLength; a length
                // of -1 means read until the stream ends. Once at least noTimeMinLength bytes have
                // arrived and more than durationTime ms have passed, the read stops early. For
                // example, with a length of 10000, a minimum of 4096 and 500 ms, a read that
                // reaches 4096 bytes after 600 ms stops there.
                while (true)
                {
                    int toRead = buffer.Length;
                    if (contentLength >= 0)
                    {
                        long remaining = contentLength - count;
                        if (remaining <= 0)
                        {
                            break;
                        }
                        toRead = (int)Math.Min(buffer.Length, remaining);
                    }

                    bytesReceived = dataStream.Read(buffer, 0, toRead);
                    if (bytesReceived <= 0)
                    {
                        break;
                    }

                    received.Write(buffer, 0, bytesReceived);
                    count += bytesReceived;
                    if (count >= noTimeMinLength)
                    {
                        TimeSpan timeEnd = new TimeSpan(DateTime.Now.Ticks);
                        // Subtracting end from start and taking Duration gives the absolute
                        // elapsed time whichever way round the operands are.
                        TimeSpan subTime = _timeStart.Subtract(timeEnd).Duration();
                        if (subTime.TotalMilliseconds > durationTime)
                        {
                            request.Abort();
                            response.Close();
                            break;
                        }
                    }
                }
            
                // The rate is computed on the dispatcher from the byte count, timed from
                // _timeStart to when that queued call runs.
                base.Dispatcher.BeginInvoke(() =>
                {
                    CalculateSpeed(count);
                });
            
                byte[] data = received.ToArray();
                // Only the bytes counted are decoded as UTF-8. The registration reply is then
                // handled on the dispatcher, since it may navigate the browser.
                string content = System.Text.Encoding.UTF8.GetString(data, 0, count);
                base.Dispatcher.BeginInvoke(() =>
                    {
                        register_Completed(content);
                    });
            }
            finally
            {
                request.Abort();
                response.Close();
            }
        }

        /// <summary>
        /// Bytes per second as length times 1000 divided by elapsed ms. For example, 4096 bytes in
        /// 512 ms gives 8000. A 0 ms interval is treated as 1 ms to avoid dividing by zero.
        /// </summary>
        private void CalculateSpeed(int length)
        {
            DateTime now = DateTime.Now;
            TimeSpan timeEnd = new TimeSpan(now.Ticks);
            TimeSpan subTime = _timeStart.Subtract(timeEnd).Duration();
            int milliseconds = (int)subTime.TotalMilliseconds;
            
            if (milliseconds == 0)
            {
                milliseconds = 1;
            }

            long subLength = length * 1000 / milliseconds;
            _speed = subLength.ToString();
            
            MyDebug.WriteLine("length: " + length.ToString() + "milliseconds: " + milliseconds.ToString() + " speed:" + _speed); 
        }

        /// <summary>
        /// Schedules one delayed retry; its tick advances the server index.
        /// </summary>
        private void reRequest()
        {
            _timerForRerequest = new DispatcherTimer();
            _timerForRerequest.Interval = new TimeSpan(0, 0, 0, 0, REREQUEST_AFTER_SECONDS * 1000);
            _timerForRerequest.Tick += this._timerForRerequest_Tick;
            _timerForRerequest.Start();
        }

        /// <summary>
        /// Discards the timer before retrying so a stale instance never fires twice. Incrementing
        /// first means the retry targets the next server; from index 2 the next call ends the
        /// cycle.
        /// </summary>
        private void _timerForRerequest_Tick(object sender, EventArgs e)
        {
            _timerForRerequest.Stop();
            _timerForRerequest = null;
            
            _nowServerIndex++;
            this.SelectServer();
        }

        /// <summary>
        /// Reads fields from the reply with stringHelper. A missing spc drops the measured speed so
        /// it is not sent. A frame is stored only when both fw and fwv are present. An empty url
        /// retries on the next server. NO_AD_ALWAYS and NO_AD_THISTIME are persisted and reported
        /// as invalid. Any other value is stored as status OK, cached in AdManager so later cycles
        /// skip registration, and navigated to.
        /// </summary>
        private void register_Completed(String content)
        {
            String url = stringHelper.GetStringField(content, "url");
            String strSpeed = stringHelper.GetStringField(content, "spc");
            String frameVersion = stringHelper.GetStringField(content, "fwv");
            String frameContent = stringHelper.GetStringField(content, "fw");

            if (strSpeed == String.Empty)
            {
                _speed = String.Empty;
            }

            if (frameContent != String.Empty && frameVersion != String.Empty)
            {
                LocalStorageHelper.SetLocalFrameVersion(frameVersion);
                LocalStorageHelper.SetLocalFrame(frameContent);
            }

            if (url == String.Empty)
            {
                MyDebug.WriteLine("return url is empty");
                reRequest();
            }
            else if (url == NO_AD_ALWAYS)  
            {
                LocalStorageHelper.SetAdClientStatus(NO_AD_ALWAYS);
                AdViewEventNotify(AdViewEventCode.EVENT_INVALIDAD, "NO AD always");
            }
            else if (url == NO_AD_THISTIME || url == String.Empty || url == null)
            {
                LocalStorageHelper.SetAdClientStatus(NO_AD_THISTIME);
                AdViewEventNotify(AdViewEventCode.EVENT_INVALIDAD, "No AD this session");
            }
            else
            {
                LocalStorageHelper.SetAdClientStatus("OK");
                _adManager.SetLoginUrl(url);

                this.DoRequest(url);
            }
        }

        /// <summary>
        /// Appends the ad request parameters to the base URL returned by registration and navigates
        /// the browser to it. The page loaded there then drives everything through ScriptNotify
        /// commands. The refresh timer is stopped at the end, so no further native cycles start for
        /// this view.
        /// </summary>
        private void DoRequest(String strBaseUrl)
        {
            String strUrl = strBaseUrl;

            strUrl += "?pos=" + UpperCaseUrlEncode(AdPositionID);
            strUrl += "&ri=" + UpperCaseUrlEncode(this.AdInterval.ToString());
            
            // The size code from GetAdSizeString is sent as ps only when the size maps to one of
            // the six known values.
            String strPs = this.GetAdSizeString();
            if (!strPs.Equals(String.Empty))
            {
                strUrl += "&ps=" + UpperCaseUrlEncode(this.GetAdSizeString());
            }
            
            // A random animation is resolved once and written back to AdAnimation, so later
            // requests reuse it. Random.Next(2, 9) yields 2 through 8 inclusive.
            if (this.AdAnimation == AdAnimationType.AdAnimationRandom)
            {
                Random random = new Random();
                this.AdAnimation = (AdAnimationType)random.Next(2, 9);
            }
            strUrl += "&ani=" + UpperCaseUrlEncode(Convert.ToInt32(this.AdAnimation).ToString());
            
            strUrl += "&pop=" + UpperCaseUrlEncode(LocalStorageHelper.GetPopupStatus() ? "1" : "0");
            strUrl += "&uid=" + UpperCaseUrlEncode(DeviceInfo.GetDeviceUniqueId());
            strUrl += "&did=" + UpperCaseUrlEncode(DeviceInfo.GetDeviceUniqueId());
            strUrl += "&mod=" + UpperCaseUrlEncode(DeviceInfo.GetDeviceModel());
            strUrl += "&os=3";
            strUrl += "&osv=" + UpperCaseUrlEncode(DeviceInfo.GetDeviceOSVersion());
            strUrl += "&ua=" + UpperCaseUrlEncode(GetUserAgent());
            strUrl += "&sw=" + UpperCaseUrlEncode(DeviceInfo.GetDeviceScreenWidth());
            strUrl += "&sh=" + UpperCaseUrlEncode(DeviceInfo.GetDeviceScreenHeight());
            strUrl += "&cpu=" + UpperCaseUrlEncode(DeviceInfo.GetDeviceCPU());
            strUrl += "&mem=" + UpperCaseUrlEncode(DeviceInfo.GetDeviceTotalMemory());
            
            // The measured speed is sent only once, on the request that follows the registration
            // that measured it.
            if (_speed != String.Empty)
            {
                strUrl += "&psp=" + UpperCaseUrlEncode(_speed);
                _speed = String.Empty;
            }
            
            strUrl += "&nt=" + UpperCaseUrlEncode(_strNetworkType);
            strUrl += "&lng=" + UpperCaseUrlEncode(DeviceInfo.GetLanguageAndCountryCode());
            strUrl += "&gmt=" + UpperCaseUrlEncode(DeviceInfo.GetDeviceGMT());
            strUrl += "&pv=" + UpperCaseUrlEncode(PV_VERSION);

            // The user-supplied targeting values below are appended only when they differ from
            // their defaults.
            if (global_static_latitude != 0)
            {
                strUrl += "&lat=" + UpperCaseUrlEncode(Convert.ToString(global_static_latitude));
            }

            if (global_static_longitude != 0)
            {
                strUrl += "&lon=" + UpperCaseUrlEncode(Convert.ToString(global_static_longitude));
            }

            if (global_static_keywords != null && global_static_keywords.Length > 0)
            {
                strUrl += "&kwd=" + UpperCaseUrlEncode(global_static_keywords);
            }

            if (global_static_usergender != UserGenderType.Unknown)
            {
                strUrl += "&gen=" + UpperCaseUrlEncode(Convert.ToUInt16(global_static_usergender).ToString());
            }


            if (global_static_userage > 0)
            {
                strUrl += "&age=" + UpperCaseUrlEncode(global_static_userage.ToString());
            }


            if (global_static_userfavor != null && global_static_userfavor.Length > 0)
            {
                strUrl += "&fav=" + UpperCaseUrlEncode(global_static_userfavor);
            }

            if (global_static_userwork != null && global_static_userwork.Length > 0)
            {
                strUrl += "&wk=" + UpperCaseUrlEncode(global_static_userwork);
            }

            if (global_static_city != null && global_static_city.Length > 0)
            {
                strUrl += "&ct=" + UpperCaseUrlEncode(global_static_city);
            }

            if (global_static_postalcode != null && global_static_postalcode.Length > 0)
            {
                strUrl += "&pc=" + UpperCaseUrlEncode(global_static_postalcode);
            }

            if (global_static_userbirthday != DateTime.MinValue)
            {
                // ToShortDateString uses the current culture's short date pattern, so the bd
                // format follows the device's regional settings.
                strUrl += "&bd=" + UpperCaseUrlEncode(global_static_userbirthday.ToShortDateString());
            }

            strUrl += "&millisecond=" + UpperCaseUrlEncode(System.DateTime.Now.Millisecond.ToString());

            MyDebug.WriteLine(strUrl);
            _theBrowser.Navigate(new Uri(strUrl));

            if (_timerForRefresh != null)
            {
                _timerForRefresh.Stop();
                _timerForRefresh = null;
            }
        }

        /// <summary>
        /// Escapes the string with HttpUtility.UrlEncode and then uppercases the two characters
        /// after each '%'. For example, an escape written as "%2f" becomes "%2F". The loop stops
        /// two characters before the end, which is where the last complete escape can begin.
        /// </summary>
        public string UpperCaseUrlEncode(string s)
        {
            char[] temp = HttpUtility.UrlEncode(s).ToCharArray();
            for (int i = 0; i < temp.Length - 2; i++)
            {
                if (temp[i] == '%')
                {
                    temp[i + 1] = char.ToUpper(temp[i + 1]);
                    temp[i + 2] = char.ToUpper(temp[i + 2]);
                }
            }
            return new string(temp);
        }

        private void fakeLoadUrl(String url)
        {
            String strUserAgent = @"User-Agent:Mozilla/5.0 (compatible; MSIE 9.0; Windows Phone OS 7.5; Trident/5.0; IEMobile/9.0; HTC; 7 Mozart T8698)";
            _theBrowser.Navigate(new Uri(url), null, strUserAgent);
        }
        
        /// <summary>
        /// Forwards page orientation changes to the ad page and to any open popup view.
        /// </summary>
        private void PageForAd_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            MyDebug.WriteLine("PageForAd_OrientationChanged" + e.Orientation.ToString()); 
            OnMyOrientationChanged(e);
        }
        
        /// <summary>
        /// Returns the user agent captured from the first ScriptNotify. Otherwise it asks the
        /// browser by eval'ing navigator.userAgent, and any script failure yields an empty string.
        /// The queried value is not stored in _ua.
        /// </summary>
        private String GetUserAgent()
        {
            if (!_ua.Equals(String.Empty))
            {
                return _ua;
            }

            try
            {
                Object result = _theBrowser.InvokeScript("eval", "navigator.userAgent");
                String strUa = result.ToString();

                return strUa;
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
        
        /// <summary>
        /// Hashes the device unique ID concatenated with the application ID using MD5Core.GetHash.
        /// BitConverter gives uppercase hex pairs joined by '-'; with the hyphens removed, the
        /// first 8 hex digits are kept in lowercase, so a digest starting AB-01-CD-EF yields
        /// "ab01cdef". The result is cached per instance.
        /// </summary>
        private String GetCS()
        {
            if (_cs.Equals(String.Empty))
            {
                String szDeviceID = DeviceInfo.GetDeviceUniqueId();

                String szToBeMD5 = szDeviceID + this.GetApplicationID();
                
                String szSum = BitConverter.ToString(MD5Core.GetHash(szToBeMD5));
                szSum = szSum.Replace("-", "");
                _cs = szSum.Substring(0, 8).ToLower();
            }

            return _cs;
        }
        
        /// <summary>
        /// Maps the six known sizes to the codes "1" through "6" sent as ps; any other value yields
        /// an empty string, and DoRequest then omits ps.
        /// </summary>
        private String GetAdSizeString()
        {
            switch (this.AdSize)
            {
                case AdSizeType.AdSize176x27:
                    return "1";
                case AdSizeType.AdSize240x36:
                    return "2";
                case AdSizeType.AdSize320x48:
                    return "3";
                case AdSizeType.AdSize360x54:
                    return "4";
                case AdSizeType.AdSize480x72:
                    return "5";
                case AdSizeType.AdSize640x96:
                    return "6";
                default:
                    return String.Empty;
            }
        }
        
        /// <summary>
        /// Only the persisted never-serve status blocks startup; any other stored status lets
        /// RealStart continue.
        /// </summary>
        private Boolean CheckUseable()
        {
            String status = LocalStorageHelper.GetAdClientStatus();
            if (status == NO_AD_ALWAYS)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A public entry that acts on the first matching stringHelper constant; no match does
        /// nothing. Closing the popup view reports a parsed PopupError to the page unless it is
        /// PopupErrorNo. Each video branch records the new status and calls the video callback with
        /// strParams[0] and the numeric status. The other branches relay fullscreen state, open a
        /// browser, or mark the popup as presented, and every branch except the close-browser one
        /// reads strParams[0].
        /// </summary>
        public void Invoke(string strPassword, string[] strParams = null)
        {
            if (strPassword.Equals(stringHelper.Password_CloseEmbeddedBrowser))
            {
                if (_popupEmbeddedBrowser != null && _popupEmbeddedBrowser.IsOpen)
                {
                    _popupEmbeddedBrowser.IsOpen = false;
                    _popupEmbeddedBrowser = null;
                }
            }
            else if (strPassword.Equals(stringHelper.Password_ClosePopupView))
            {
                if (_popupView != null && _popupView.IsOpen)
                {
                    _popupView.IsOpen = false;
                    _popupView = null;
                    _isPopupViewDidPresent = false;
                }

                PopupError returnCode = (PopupError)Enum.Parse(typeof(PopupError), strParams[0], true); 
                if (returnCode != PopupError.PopupErrorNo)
                {
                    CallJavascript(_strJavascriptCallbackOpenPopupView, Convert.ToInt32(returnCode).ToString());
                }
            }
            else if (strPassword.Equals(stringHelper.Password_VideoPrepared))
            {
                _videoStatus = VideoStatus.VideoPrepareOK;
                CallJavascript(_strJavascriptCallbackVideo, new string[] { strParams[0], Convert.ToInt32(_videoStatus).ToString() });
            }
            else if (strPassword.Equals(stringHelper.Password_VideoPlay))
            {
                _videoStatus = VideoStatus.VideoIsPlaying;
                CallJavascript(_strJavascriptCallbackVideo, new string[] { strParams[0], Convert.ToInt32(_videoStatus).ToString() });
            }
            else if (strPassword.Equals(stringHelper.Password_VideoPause))
            {
                _videoStatus = VideoStatus.VideoIsPause;
                CallJavascript(_strJavascriptCallbackVideo, new string[] { strParams[0], Convert.ToInt32(_videoStatus).ToString() });
            }
            else if (strPassword.Equals(stringHelper.Password_VideoResume))
            {
                _videoStatus = VideoStatus.VideoIsPlaying;
                CallJavascript(_strJavascriptCallbackVideo, new string[] { strParams[0], Convert.ToInt32(_videoStatus).ToString() });
            }
            else if (strPassword.Equals(stringHelper.Password_VideoStop))
            {
                _videoStatus = VideoStatus.VideoIsStop;
                CallJavascript(_strJavascriptCallbackVideo, new string[] { strParams[0], Convert.ToInt32(_videoStatus).ToString() });
            }
            else if (strPassword.Equals(stringHelper.Password_VideoError))
            {
                _videoStatus = VideoStatus.VideoError;
                CallJavascript(_strJavascriptCallbackVideo, new string[] { strParams[0], Convert.ToInt32(_videoStatus).ToString() });
            }
            else if (strPassword.Equals(stringHelper.Password_GlobalFullScreenNotifyJS))
            {
                JSCallbackOnFullScreenStatus(Convert.ToBoolean(strParams.ElementAt(0)));
            }
            else if (strPassword.Equals(stringHelper.Password_OpenBrowser))
            {
                this.HandleOpenBrowser(strParams.ElementAt(0));
            }
            else if (strPassword.Equals(stringHelper.Password_PopupViewDidPresent))
            {
                _isPopupViewDidPresent = true;
            }
        }

        /// <summary>
        /// Keys are lowercase "prefix:name" pairs that _theBrowser_ScriptNotify matches after
        /// lowercasing the incoming name. Dictionary.Add throws on a repeated key, so each key must
        /// be unique. The table is rebuilt on every load.
        /// </summary>
        private void PrepareAllJavascriptHandles()
        {
            Dictionary<string, HandleJavascript> dict = new Dictionary<string, HandleJavascript>();

            dict.Add("adview:_a", this.HandleSizeChange);
            dict.Add("adview:_b", this.HandleOpenBrowser);
            dict.Add("adview:_c", this.HandleOpenAppStore);
            dict.Add("adview:_d", this.HandleStartAnimation); 
            dict.Add("adview:_f", this.HandleAdEvent);
            dict.Add("adview:_g", this.HandleOpenPopupView);
            dict.Add("adview:_h", this.HandleClosePopupView);
            dict.Add("adview:_i", this.HandlePopupViewSizeChange);
            dict.Add("adview:_j", this.HandleGetPopupViewStatus);
            dict.Add("adview:_k", this.HandleSetPopupViewStatus);

            dict.Add("device:_a", this.HandleGetIMEI);
            dict.Add("storage:_a", this.HandleSetLocalStorageMaxSize);
            dict.Add("storage:_b", this.HandleSetLocalStorageItem);
            dict.Add("storage:_c", this.HandleGetLocalStorageItem);
            dict.Add("storage:_d", this.HandleRemoveLocalStorageItem);
            dict.Add("storage:_e", this.HandleRemoveLocalStorageAll);
            dict.Add("storage:_f", this.HandleFindKeyByIndex);
            dict.Add("storage:_g", this.HandleGetKeyList);
            dict.Add("storage:_h", this.HandleGetLocalStorageItemCount);

            dict.Add("log:_a", this.HandleLogDebug);
            dict.Add("log:_b", this.HandleLogInfo);
            dict.Add("log:_c", this.HandleLogWarn);
            dict.Add("log:_d", this.HandleLogError);

            dict.Add("media:_p", this.HandleVideoPrepare);
            dict.Add("media:_q", this.HandleVideoPlay);
            dict.Add("media:_r", this.HandleVideoPause);
            dict.Add("media:_s", this.HandleVideoResume);
            dict.Add("media:_t", this.HandleVideoStop);
            dict.Add("media:_u", this.HandleSetVideoFullScreen);
                
            this._dict = dict;
        }

        private IDictionary<String, HandleJavascript> _dict;
        
        /// <summary>
        /// After the first message, which is the user agent, each message is a command name and
        /// parameters split on ':'. The first segment is tried as a name and, failing that, the
        /// first two segments joined. For example, "storage:_e" becomes "storage:_e" with empty
        /// parameters, and "log:_a:x" becomes "log:_a" with parameters "x". Unknown names are
        /// ignored.
        /// </summary>
        private void _theBrowser_ScriptNotify(object sender, NotifyEventArgs e)
        {
            string strVal = e.Value;
            if (this._isFirstTime)
            {
                this._isFirstTime = false;
                this._ua = strVal;
                this.RealStart();
            }
            else
            {
                String strPassword = String.Empty;
                String strParams = String.Empty;
                String strDelimiter = ":";
                HandleJavascript fun;

                int nSplit = strVal.IndexOf(strDelimiter);
                if (nSplit != -1)
                {
                    strPassword = strVal.Substring(0, nSplit);
                    strParams = strVal.Substring(nSplit + strDelimiter.Length);

                    if (this._dict.TryGetValue(strPassword.ToLower(), out fun))
                    {
                        fun(strParams);
                    }
                    else
                    {
                        strVal = strParams;
                        nSplit = strVal.IndexOf(strDelimiter);
                        if (nSplit != -1)
                        {
                            strPassword = strPassword + strDelimiter + strVal.Substring(0, nSplit);
                            strParams = strVal.Substring(nSplit + strDelimiter.Length);
                        }
                        else
                        {
                            strPassword = strPassword + strDelimiter + strVal;
                            strParams = String.Empty;
                        }

                        if (this._dict.TryGetValue(strPassword.ToLower(), out fun))
                        {
                            fun(strParams);
                        }
                    }
                }
                else
                {
                    strPassword = strVal;
                    strParams = String.Empty;

                    if (this._dict.TryGetValue(strPassword.ToLower(), out fun)) 
                    {
                        fun(strParams);
                    }
                }
            }
        }
        
        /// <summary>
        /// Calls a page function with no arguments through eval; script errors are only logged.
        /// </summary>
        private void CallJavascript(String strFuncName)
        {
            MyDebug.WriteLine("adview call js :" + strFuncName);
            try
            {
                String strToCall = strFuncName + "(  )";
                _theBrowser.InvokeScript("eval", strToCall);
            }
            catch (Exception)
            {
                MyDebug.WriteLine("js callback fail with func: " + strFuncName);
            }
        }

        /// <summary>
        /// Passes one string as a double-quoted JavaScript literal. Backslashes are escaped first
        /// so that the later escapes are not doubled, followed by quotes, CR, LF, U+2028 and
        /// U+2029, which would otherwise end the literal. For example, a"b is passed as "a\"b".
        /// </summary>
        private void CallJavascript(String strFuncName, String strParam)
        {
            MyDebug.WriteLine("adview call js:" + strFuncName + " with param:" + strParam);
            try
            {
                String strToCall = strFuncName + "(\"" + strParam.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029") + "\")";
                _theBrowser.InvokeScript("eval", strToCall);
            }
            catch (Exception)
            {
                MyDebug.WriteLine("js callback fail with func: " + strFuncName);
            }
        }

        /// <summary>
        /// Wraps each item in double quotes and joins them with ", ". For example, {"x", "2"}
        /// produces f("x", "2"), which is then eval'ed in the page.
        /// </summary>
        private void CallJavascript(String strFuncName, String[] strParams)
        {
            MyDebug.WriteLine("adview call js:" + strFuncName + " with params:");
            try
            {
                String strList = String.Empty;
                foreach (var item in strParams)
                {
                    if (strList.Equals(String.Empty))
                    {
                        strList += @"""";
                        strList += item;
                        strList += @"""";
                    }
                    else
                    {
                        strList += @", """;
                        strList += item;
                        strList += @"""";
                    }
                }

                String strToCall = strFuncName + "(" + strList + ")";
                _theBrowser.InvokeScript("eval", strToCall);
            }
            catch (Exception)
            {
                MyDebug.WriteLine("js callback fail with func: " + strFuncName);
            }
        }

        private delegate void HandleJavascript(String strParam);


        /// <summary>
        /// Expects at least three parameters, of which the first two are parsed as width and
        /// height. A zero in either hides the browser. Otherwise both the control and the browser
        /// take the new size and the ad becomes visible.
        /// </summary>
        private void HandleSizeChange(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 3)
            {
                return;
            }

            int width = Convert.ToInt32(listParams.ElementAt(0));
            int height = Convert.ToInt32(listParams.ElementAt(1));
            Boolean expandable = Convert.ToBoolean(listParams.ElementAt(2));
            
            if (width == 0 || height == 0)
            {
                _theBrowser.Opacity = 0;
            }
            else
            {
                _theBrowser.Opacity = 1;
                SetWidth(width); 
                SetHeight(height); 
                _theBrowser.Width = width; 
                _theBrowser.Height = height;
            } 
        }

        /// <summary>
        /// Expects the URL as the first parameter and a boolean as the second: true opens the
        /// in-app popup browser, false hands the URL to the system browser.
        /// </summary>
        private void HandleOpenBrowser(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }
            
            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 2)
            {
                return;
            }
            
            if (Convert.ToBoolean(listParams.ElementAt(1)))
            {
                this.OpenEmbeddedBrowser(listParams.ElementAt(0));
            }
            else
            {
                this.OpenSystemBrowser(listParams.ElementAt(0));
            }
        }

        /// <summary>
        /// Ignored while one is already open. With no popup view showing, this is the first
        /// overlay, so fullscreen is announced to all views through AdManager and to the host,
        /// which also hooks the back key. With a popup view showing, the sequence records that the
        /// browser sits on top of it.
        /// </summary>
        private void OpenEmbeddedBrowser(String url)
        {
            if (_isEmbeddedBrowserOpen)
            {
                return;
            }

            if (_popupView != null)
            {
                _popupSequence = PopupSequence.PopupViewAndEmbeddedBrowser;
            }
            else
            {
                _popupSequence = PopupSequence.OnlyEmbeddedBrowser;
                _adManager.GlobalFullscreenNotifyJS(true);
                this.FullscreenPresentNotify();
            }

            _isEmbeddedBrowserOpen = true;
            _popupEmbeddedBrowser = new Popup();
            _popupEmbeddedBrowser.Child = new EmbeddedBrowser(url, this);
            _popupEmbeddedBrowser.Closed += new EventHandler(_popupEmbeddedBrowser_Closed);
            _popupEmbeddedBrowser.IsOpen = true;
        }

        /// <summary>
        /// Reverses OpenEmbeddedBrowser. If a popup view remains, only the sequence changes;
        /// otherwise fullscreen is dismissed and the back-key hook is removed.
        /// </summary>
        void _popupEmbeddedBrowser_Closed(object sender, EventArgs e)
        {
            if (_popupView != null)
            {
                _popupSequence = PopupSequence.OnlyPopupView;
            }
            else
            {
                _popupSequence = PopupSequence.None;
                _adManager.GlobalFullscreenNotifyJS(false);
                this.FullscreenDismissNotify();
            }

            _isEmbeddedBrowserOpen = false;
        }

        /// <summary>
        /// Launches the system browser task; the URL must be absolute for the Uri constructor to
        /// accept it.
        /// </summary>
        private void OpenSystemBrowser(String url)
        {
            Microsoft.Phone.Tasks.WebBrowserTask openBrowserTask = new Microsoft.Phone.Tasks.WebBrowserTask();
            openBrowserTask.Uri = new System.Uri(url);
            openBrowserTask.Show();
        }

        /// <summary>
        /// Closes through EmbeddedBrowser's exit path, so the popup's Closed handler runs and the
        /// overlay state is reset.
        /// </summary>
        private void HandleCloseEmbeddedBrowser(string strParam)
        {
            if (_popupEmbeddedBrowser != null && _popupEmbeddedBrowser.IsOpen)
            {
                EmbeddedBrowser theContent = _popupEmbeddedBrowser.Child as EmbeddedBrowser;
                theContent.FakeButtonExit_Click();
            }
        }
        
        /// <summary>
        /// Passes the first parameter to the marketplace detail task as its content identifier.
        /// Nothing happens when that parameter is empty or no network is available.
        /// </summary>
        private void HandleOpenAppStore(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            String url = listParams.ElementAt(0);
            if (url.Equals(String.Empty))
            {
                return;
            }

            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                this.OpenMarketplace(url);
            }
        }

        private void OpenMarketplace(String strUrl)
        {
            Microsoft.Phone.Tasks.MarketplaceDetailTask marketPlaceDetailTask = new Microsoft.Phone.Tasks.MarketplaceDetailTask();
            marketPlaceDetailTask.ContentIdentifier = strUrl;
            marketPlaceDetailTask.Show();
        }

        /// <summary>
        /// Runs only for the two flip animations. The first half turns the ad edge-on over 0.7 s:
        /// from 0 to 90 degrees for flip-from-right, or from 360 to 270 degrees for flip-from-left.
        /// Its Completed handler then lets the page swap content and runs the second half.
        /// </summary>
        private void HandleStartAnimation(String strParam)
        {
            if (AdAnimationType.AdAnimationFlipFromLeft != this.AdAnimation && AdAnimationType.AdAnimationFlipFromRight != this.AdAnimation)
            {
                return;
            }

            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            _strJavascriptCallbackAnimation = listParams.ElementAt(0);

            PlaneProjection theAnimation = GetTemplateChild("theAnimation") as PlaneProjection;

            Storyboard storyboard = new Storyboard();
            double seconds = 0.7;
            DoubleAnimation leftSwitch = new DoubleAnimation();
            if (this.AdAnimation == AdAnimationType.AdAnimationFlipFromRight)
            {
                leftSwitch.From = 0.0;
                leftSwitch.To = 90.0;
            }
            else
            {
                leftSwitch.From = 360.0;
                leftSwitch.To = 270.0;
            }

            leftSwitch.Duration = new Duration(TimeSpan.FromSeconds(seconds));
            Storyboard.SetTarget(leftSwitch, theAnimation);
            Storyboard.SetTargetProperty(leftSwitch, new PropertyPath(PlaneProjection.RotationYProperty));

            storyboard.Children.Clear();
            storyboard.Children.Add(leftSwitch);
            storyboard.Begin();
            
            storyboard.Completed += new EventHandler(animationHalfPrior_Completed);
        }
        
        /// <summary>
        /// At the edge-on midpoint it calls the page callback stored by HandleStartAnimation, then
        /// rotates back into view over another 0.7 s: from 270 to 360 degrees or from 90 to 0
        /// degrees, completing a 1.4 s flip.
        /// </summary>
        private void animationHalfPrior_Completed(object sender, EventArgs e)
        {
            CallJavascript(_strJavascriptCallbackAnimation);

            PlaneProjection theAnimation = GetTemplateChild("theAnimation") as PlaneProjection;
            
            Storyboard storyboard = new Storyboard();
            double seconds = 0.7;
            DoubleAnimation leftSwitch = new DoubleAnimation();
            
            if (this.AdAnimation == AdAnimationType.AdAnimationFlipFromRight)
            {
                leftSwitch.From = 270.0;
                leftSwitch.To = 360.0;
            }
            else
            {
                leftSwitch.From = 90.0;
                leftSwitch.To = 0.0;
            }

            leftSwitch.Duration = new Duration(TimeSpan.FromSeconds(seconds));
            Storyboard.SetTarget(leftSwitch, theAnimation);
            Storyboard.SetTargetProperty(leftSwitch, new PropertyPath(PlaneProjection.RotationYProperty));
            
            storyboard.Children.Clear();
            storyboard.Children.Add(leftSwitch);
            storyboard.Begin();
        }

        /// <summary>
        /// The first parameter is parsed case-insensitively as an AdViewEventCode name. A new ad
        /// raises the host event and makes the browser visible; an invalid ad only raises the
        /// event. A collapsed view then also tells the page it is off screen.
        /// </summary>
        private void HandleAdEvent(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            String strAdEvent = listParams.ElementAt(0);
            if (AdViewEventCode.EVENT_NEWAD == (AdViewEventCode)Enum.Parse(typeof(AdViewEventCode), strAdEvent, true))
            {
                AdViewEventNotify(AdViewEventCode.EVENT_NEWAD, "New AD OK");
                _theBrowser.Opacity = 1;
            }
            else if (AdViewEventCode.EVENT_INVALIDAD == (AdViewEventCode)Enum.Parse(typeof(AdViewEventCode), strAdEvent, true))
            {
                AdViewEventNotify(AdViewEventCode.EVENT_INVALIDAD, "No AD this time");
            }

            if (this.Visibility == Visibility.Collapsed)
            {
                JSCallbackOnScreenStatus(false);
            }
        }

        /// <summary>
        /// Needs at least six parameters. The sixth is the error callback name, and the first four
        /// are the content, rect, policy and animation passed to OpenPopupView.
        /// </summary>
        private void HandleOpenPopupView(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 6)
            {
                return;
            }

            _strJavascriptCallbackOpenPopupView = listParams.ElementAt(5);

            this.OpenPopupView(listParams.ElementAt(0), listParams.ElementAt(1), listParams.ElementAt(2), listParams.ElementAt(3));
        }

        /// <summary>
        /// Refuses to open while one is already open or while the persisted popup status is set. It
        /// sets that status until PopupViewClosed clears it, which limits popups across views and
        /// sessions. The sequence and fullscreen notifications mirror OpenEmbeddedBrowser.
        /// </summary>
        private void OpenPopupView(String content, String rect, String popupPolicy, String popupAnimation)
        {
            if (_isPopupViewOpen)
            {
                return;
            }

            _thePopupPolicy = (PopupPolicy)Enum.Parse(typeof(PopupPolicy), popupPolicy, true);
            Boolean status = LocalStorageHelper.GetPopupStatus();
            if (status == true)
            {
                return;
            }
            LocalStorageHelper.SetPopupStatus(true);

            _isSkippedByUserCurrentVideo = false;
            
            if (_popupEmbeddedBrowser != null)
            {
                _popupSequence = PopupSequence.EmbeddedBrowserAndPopupView;
            }
            else
            {
                _popupSequence = PopupSequence.OnlyPopupView;
                _adManager.GlobalFullscreenNotifyJS(true);
                this.FullscreenPresentNotify();
            }

            if (_thePopupPolicy == PopupPolicy.PopupPolicyVideoPrior || _thePopupPolicy == PopupPolicy.PopupPolicyWebviewPriorVideo)
            {
                if (_isSkippedByUserCurrentVideo)
                {
                    _isSkippedByUserCurrentVideo = false;
                    this.PopupViewClosed();

                    return;
                }
            }

            _isPopupViewDidPresent = false;
            _isPopupViewOpen = true;
            _popupView = new Popup();
            _popupView.Child = new PopupView(this, content, rect, popupPolicy, popupAnimation);
            _popupView.Closed += new EventHandler(_popupView_Closed);
            _popupView.IsOpen = true;
        }
        
        /// <summary>
        /// Takes effect only under the two video policies, and only while the video status has not
        /// reached playing, judged by enum order. The skip is recorded and the popup is closed
        /// through the normal exit path.
        /// </summary>
        public void SkipCurrentFullscreenAd()
        {
            if (_thePopupPolicy == PopupPolicy.PopupPolicyVideoPrior || _thePopupPolicy == PopupPolicy.PopupPolicyWebviewPriorVideo)
            {
                if (_videoStatus < VideoStatus.VideoIsPlaying)
                {
                    _isSkippedByUserCurrentVideo = true;
                    this.HandleClosePopupView(String.Empty);
                }
            }
        }

        /// <summary>
        /// Clears the persisted popup status so that a later popup may open. Fullscreen is
        /// dismissed only when no embedded browser remains.
        /// </summary>
        private void PopupViewClosed()
        {
            LocalStorageHelper.SetPopupStatus(false);

            if (_popupEmbeddedBrowser != null)
            {
                _popupSequence = PopupSequence.OnlyEmbeddedBrowser;
            }
            else
            {
                _popupSequence = PopupSequence.None;
                _adManager.GlobalFullscreenNotifyJS(false);
                this.FullscreenDismissNotify();
            }

            _isPopupViewOpen = false;
        }

        /// <summary>
        /// Video state is reset only for the video policies, so the next popup's video commands
        /// start from the initial status.
        /// </summary>
        void _popupView_Closed(object sender, EventArgs e)
        {
            this.PopupViewClosed();

            if (_thePopupPolicy == PopupPolicy.PopupPolicyVideoPrior || _thePopupPolicy == PopupPolicy.PopupPolicyWebviewPriorVideo)
            {
                _videoStatus = VideoStatus.VideoStatusNone;
            }
        }

        /// <summary>
        /// Closes through PopupView's exit path so that _popupView_Closed runs.
        /// </summary>
        private void HandleClosePopupView(string strParam)
        {
            if (_popupView != null && _popupView.IsOpen)
            {
                PopupView theContent = _popupView.Child as PopupView;
                theContent.FakeButtonExit_Click();
            }
        }

        /// <summary>
        /// Forwards a width, height and boolean to the open popup view; it does nothing when none
        /// is open.
        /// </summary>
        private void HandlePopupViewSizeChange(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 3)
            {
                return;
            }

            if (_popupView != null && _popupView.IsOpen)
            {
                PopupView theContent = _popupView.Child as PopupView;
                theContent.SizeChange(Convert.ToInt32(listParams.ElementAt(0)), Convert.ToInt32(listParams.ElementAt(1)), Convert.ToBoolean(listParams.ElementAt(2)));
            }
        }

        /// <summary>
        /// Replies to the named callback with 1 if the persisted popup status is set and 0
        /// otherwise.
        /// </summary>
        private void HandleGetPopupViewStatus(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            String jsCallbackForStatus = listParams.ElementAt(0);
            if (jsCallbackForStatus.Equals(String.Empty))
            {
                return;
            }

            Boolean status = LocalStorageHelper.GetPopupStatus();

            int returnStatus = status == true ? 1 : 0;
            this.CallJavascript(jsCallbackForStatus, returnStatus.ToString());
        }

        /// <summary>
        /// Convert.ToBoolean accepts only "True" or "False" in any case; any other text throws.
        /// </summary>
        private void HandleSetPopupViewStatus(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            Boolean status = Convert.ToBoolean(listParams.ElementAt(0));
            LocalStorageHelper.SetPopupStatus(status);
        }
        
        /// <summary>
        /// Sends 1 or 0 to the page function a_.
        /// </summary>
        private void JSCallbackOnScreenStatus(Boolean isOnScreen)
        {
            int status = isOnScreen == true ? 1 : 0;
            this.CallJavascript("a_", status.ToString());
        }

        /// <summary>
        /// Sends 1 or 0 to the page function c_.
        /// </summary>
        private void JSCallbackOnFullScreenStatus(Boolean isFullScreen)
        {
            int status = isFullScreen == true ? 1 : 0;
            this.CallJavascript("c_", status.ToString());
        }

        /// <summary>
        /// Reports 2 to the page for any landscape orientation and 1 for any portrait orientation,
        /// then forwards the event to an open popup view.
        /// </summary>
        private void OnMyOrientationChanged(OrientationChangedEventArgs e)
        {
            switch (e.Orientation)
            {
                case PageOrientation.Landscape:
                case PageOrientation.LandscapeLeft:
                case PageOrientation.LandscapeRight:
                    JSCallbackScreenOrientations(2);
                    break;

                case PageOrientation.Portrait:
                case PageOrientation.PortraitUp:
                case PageOrientation.PortraitDown:
                    JSCallbackScreenOrientations(1);
                    break;

                default:
                    break;
            }

            if (_isPopupViewOpen)
            {
                if (_popupView != null && _popupView.IsOpen)
                {
                    PopupView theContent = _popupView.Child as PopupView;
                    theContent.OnMyOrientationChanged(e);
                }
            }
        }

        private void JSCallbackScreenOrientations(int orientations)
        {
            this.CallJavascript("b_", orientations.ToString());
        }

        /// <summary>
        /// Replies to the named callback with DeviceInfo.GetDeviceUniqueId.
        /// </summary>
        private void HandleGetIMEI(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            String jsCallbackForIMEI = listParams.ElementAt(0);
            if (jsCallbackForIMEI.Equals(String.Empty))
            {
                return;
            }

            this.CallJavascript(jsCallbackForIMEI, DeviceInfo.GetDeviceUniqueId());
        }

        /// <summary>
        /// Multiplies the page's value by 1000 before storing it, so 5 becomes 5000.
        /// </summary>
        private void HandleSetLocalStorageMaxSize(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            int size = Convert.ToInt32(listParams.ElementAt(0));
            LocalStorageHelper.SetLocalStorageMaxSize(size * 1000);
        }

        /// <summary>
        /// Stores a key and value through KeyValueDB and replies with the numeric StorageStatus.
        /// </summary>
        private void HandleSetLocalStorageItem(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 3)
            {
                return;
            }

            String key = listParams.ElementAt(0);
            String value = listParams.ElementAt(1);
            String jsCallbackForResult = listParams.ElementAt(2);

            StorageStatus returnCode = KeyValueDB.SetLocalStorageItem(key, value);
            CallJavascript(jsCallbackForResult, Convert.ToInt32(returnCode).ToString());
        }

        /// <summary>
        /// The two frame keys are read from LocalStorageHelper instead of KeyValueDB; every other
        /// key is read from KeyValueDB. The value is returned through the callback.
        /// </summary>
        private void HandleGetLocalStorageItem(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 2)
            {
                return;
            }

            String key = listParams.ElementAt(0);
            String jsCallbackForContent = listParams.ElementAt(1);
            String value;

            if (key == stringHelper.LOCAL_FRAME)
            {
                value = LocalStorageHelper.GetLocalFrame();
            }
            else if (key == stringHelper.LOCAL_FRAME_VERSION)
            {
                value = LocalStorageHelper.GetLocalFrameVersion();
            }
            else
            {
                value = KeyValueDB.GetLocalStorageItem(key);
            }

            CallJavascript(jsCallbackForContent, value);
        }

        private void HandleRemoveLocalStorageItem(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            String key = listParams.ElementAt(0);
            KeyValueDB.DeleteLocalStorageItem(key);
        }

        private void HandleRemoveLocalStorageAll(String strParam)
        {
            KeyValueDB.DeleteLocalStorageItemsAll();
        }

        /// <summary>
        /// The first parameter is parsed as an integer index; the key at that index is returned
        /// through the callback.
        /// </summary>
        private void HandleFindKeyByIndex(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 2)
            {
                return;
            }

            int nIndex = Convert.ToInt32(listParams.ElementAt(0));
            String jsCallbackForContent = listParams.ElementAt(1);
            String key = KeyValueDB.GetKeyByIndex(nIndex);
            CallJavascript(jsCallbackForContent, key);
        }

        private void HandleGetKeyList(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            String jsCallbackForContent = listParams.ElementAt(0);
            String keys = KeyValueDB.GetAllKeys();
            CallJavascript(jsCallbackForContent, keys);
        }

        private void HandleGetLocalStorageItemCount(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            String jsCallbackForContent = listParams.ElementAt(0);
            int count = KeyValueDB.GetLocalStorageItemsCount();
            CallJavascript(jsCallbackForContent, count.ToString());
        }

        private void HandleLogDebug(string strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            String logInfo = listParams.ElementAt(0);
        }

        private void HandleLogInfo(string strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            String logInfo = listParams.ElementAt(0);
        }

        private void HandleLogWarn(string strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            String logInfo = listParams.ElementAt(0);
        }

        private void HandleLogError(string strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            String logInfo = listParams.ElementAt(0);
        }
   
        /// <summary>
        /// Allowed only while the status is below prepared. The fourth parameter becomes the video
        /// callback name. The raw parameter string is forwarded to the open popup view;
        /// _videoStatus changes later, when Invoke reports the outcome.
        /// </summary>
        private void HandleVideoPrepare(String strParam)
        {
            if (_videoStatus >= VideoStatus.VideoPrepareOK)
            {
                return;
            }

            if (strParam.Length < 1)
            {
                return;
            }
            
            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 4)
            {
                return;
            }
            
            _strJavascriptCallbackVideo = listParams.ElementAt(3);

            if (_popupView != null && _popupView.IsOpen)
            {
                PopupView theContent = _popupView.Child as PopupView;
                theContent.HandleVideoPrepare(strParam);
            }
        }

        /// <summary>
        /// Allowed only while the status is below playing and a popup is open. The raw parameters
        /// are forwarded unchanged.
        /// </summary>
        private void HandleVideoPlay(String strParam)
        {
            if (_videoStatus >= VideoStatus.VideoIsPlaying)
            {
                return;
            }
            if (!_isPopupViewOpen)
            {
                return;
            }

            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            if (_popupView != null && _popupView.IsOpen)
            {
                PopupView theContent = _popupView.Child as PopupView;
                theContent.HandleVideoPlay(strParam);
            }
        }

        /// <summary>
        /// Allowed only while playing, and resume below only while paused, so each forwards at most
        /// one transition per state.
        /// </summary>
        private void HandleVideoPause(String strParam)
        {
            if (_videoStatus != VideoStatus.VideoIsPlaying)
            {
                return;
            }
            if (!_isPopupViewOpen)
            {
                return;
            }

            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            if (_popupView != null && _popupView.IsOpen)
            {
                PopupView theContent = _popupView.Child as PopupView;
                theContent.HandleVideoPause(strParam);
            }
        }

        private void HandleVideoResume(String strParam)
        {
            if (_videoStatus != VideoStatus.VideoIsPause)
            {
                return;
            }
            if (!_isPopupViewOpen)
            {
                return;
            }

            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            if (_popupView != null && _popupView.IsOpen)
            {
                PopupView theContent = _popupView.Child as PopupView;
                theContent.HandleVideoResume(strParam);
            }
        }

        /// <summary>
        /// Allowed until the status reaches stopped, provided a popup view is open.
        /// </summary>
        private void HandleVideoStop(String strParam)
        {
            if (_videoStatus >= VideoStatus.VideoIsStop)
            {
                return;
            }
            if (!_isPopupViewOpen)
            {
                return;
            }

            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 1)
            {
                return;
            }

            if (_popupView != null && _popupView.IsOpen)
            {
                PopupView theContent = _popupView.Child as PopupView;
                theContent.HandleVideoStop(strParam);
            }
        }

        /// <summary>
        /// Needs at least two parameters and forwards the raw string to the open popup view.
        /// </summary>
        private void HandleSetVideoFullScreen(String strParam)
        {
            if (strParam.Length < 1)
            {
                return;
            }

            List<String> listParams = ParameterParser.Parser(strParam);
            if (listParams.Count < 2)
            {
                return;
            }

            if (_popupView != null && _popupView.IsOpen)
            {
                PopupView theContent = _popupView.Child as PopupView;
                theContent.HandleSetVideoFullScreen(strParam);
            }
        }

        #endregion

        #region OutterNotify

        /// <summary>
        /// Hooks the back key on the current page so that it closes overlays instead of navigating,
        /// then tells the host that fullscreen began.
        /// </summary>
        private void FullscreenPresentNotify()
        {
            PhoneApplicationFrame rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
            PhoneApplicationPage startPage = rootFrame.Content as PhoneApplicationPage;
            startPage.BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(startPage_BackKeyPress);

            if (AdViewFullscreenEvent != null)
            {
                AdViewFullscreenEvent(this, new AdViewFullscreenEventArgs() { fullscreen = true });
            }
        }
        
        /// <summary>
        /// Whenever an overlay is open, the back key's navigation is cancelled. The overlay opened
        /// last is closed: the embedded browser for OnlyEmbeddedBrowser and
        /// PopupViewAndEmbeddedBrowser, and the popup view otherwise. A popup that has reported
        /// itself presented stays open, but the key is still cancelled.
        /// </summary>
        void startPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MyDebug.WriteLine(_popupSequence.ToString());

            switch (_popupSequence)
            {
                case PopupSequence.None:
                    break;

                case PopupSequence.OnlyEmbeddedBrowser:
                    e.Cancel = true;
                    this.HandleCloseEmbeddedBrowser(String.Empty);
                    break;

                case PopupSequence.OnlyPopupView:
                    e.Cancel = true;
                    if (!_isPopupViewDidPresent)
                    {
                        this.HandleClosePopupView(String.Empty);
                    }
                    break;

                case PopupSequence.EmbeddedBrowserAndPopupView:
                    e.Cancel = true;
                    if (!_isPopupViewDidPresent)
                    {
                        this.HandleClosePopupView(String.Empty);
                    }
                    break;

                case PopupSequence.PopupViewAndEmbeddedBrowser:
                    e.Cancel = true;
                    this.HandleCloseEmbeddedBrowser(String.Empty);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Removing a newly created delegate works because delegate equality compares target and
        /// method, so the handler added in FullscreenPresentNotify is detached.
        /// </summary>
        private void FullscreenDismissNotify()
        {
            PhoneApplicationFrame rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
            PhoneApplicationPage startPage = rootFrame.Content as PhoneApplicationPage;
            startPage.BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(startPage_BackKeyPress);

            if (AdViewFullscreenEvent != null)
            {
                AdViewFullscreenEvent(this, new AdViewFullscreenEventArgs() { fullscreen = false });
            }
        }

        /// <summary>
        /// Subscribers always get the event code, but the description only when IsDebugMode is
        /// true; otherwise it is an empty string.
        /// </summary>
        private void AdViewEventNotify(AdViewEventCode eventCode, String eventDescription)
        {
            if (AdViewEvent != null)
            {
                AdViewEvent(this, new AdViewEventArgs
                {
                    code = eventCode,
                    description = this.IsDebugMode == true ? eventDescription : String.Empty
                });
            }
        }

        #endregion
    }
}
