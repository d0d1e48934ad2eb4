using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Example;
using Microsoft.Phone.Shell;
using PelraLor.Ads.WindowsPhone7.WPF;
using Xunit;

namespace PelraLor.Tests
{
    /// <summary>What an AdView on an app page does, one test each, from register to unload.</summary>
    public class AdViewTests : PhoneTest
    {
        private const string PopupOpen = "adview:_g:'%3Cp%3Epopup%3C%2Fp%3E':0,0,480,800:";

        [Fact]
        public void Banner_registers_loads_the_ad_page_and_reports_the_page_events()
        {
            MainPage page = ShowAd("BANNER");

            string register = Line("http://appsrv1.service-a.example/cs2/TESTAPP?pos=BANNER&");
            string ad = Line("navigate http://appsrv1.service-a.example/ad/BANNER?pos=BANNER&");
            // Each name is checked with its leading & and trailing =, so a name only matches as a
            // whole parameter after another parameter, and a value that merely contains the same
            // letters does not count.
            foreach (string name in "uid cs nt ua db os pv fv apn".Split(' ')) Assert.Contains("&" + name + "=", register);
            foreach (string name in "ri ani pop uid did mod os osv ua sw sh cpu mem psp nt lng gmt pv".Split(' ')) Assert.Contains("&" + name + "=", ad);
            Assert.Contains("&ua=Mozilla%2F5.0", register);
            // This page sets no animation, so only the range is pinned here; the targeting test
            // below pins AdAnimationFadeInOut to ani=2.
            Assert.Matches("&ani=[2-8]&", ad);
            Assert.Equal("OK", LocalStorageHelper.GetAdClientStatus());
            Assert.Equal("2", LocalStorageHelper.GetLocalFrameVersion());
            Assert.Equal("FRAME", LocalStorageHelper.GetLocalFrame());

            // _f:1 reports a new ad and leaves the browser fully opaque; _f:2 reports that there
            // is no ad this time. Each result is read as the last output line right after Play.
            Play("adview:_f:1");
            Assert.EndsWith("AdViewEvent BANNER EVENT_NEWAD New AD OK", LastLine);
            Assert.Equal(1, MainPage.Browser(page.Views[0]).Opacity);
            Play("adview:_f:2");
            Assert.EndsWith("AdViewEvent BANNER EVENT_INVALIDAD No AD this time", LastLine);
        }

        [Fact]
        public void Refusals_without_app_id_position_or_room()
        {
            TextBlock appId = (TextBlock)TheApp.Resources["APP_ID"];
            // An empty app ID is enough for the refusal, even though the message says null.
            appId.Text = string.Empty;
            Show("NOID");
            Assert.True(Saw("AdViewEvent NOID EVENT_INVALIDAD ApplicationID is null!"));

            appId.Text = "TESTAPP";
            // Five views on one page: one with no position and four sharing CAP. Only view 3 has
            // IsDebugMode off.
            MainPage page = new MainPage(new[] { null, "CAP", "CAP", "CAP", "CAP" });
            page.Views[3].IsDebugMode = false;
            Show(page);
            // The double space is where the missing position ID would stand in the event line.
            Assert.True(Saw("AdViewEvent  EVENT_INVALIDAD AdPositionID is null!"));
            Assert.True(Saw("AdViewEvent CAP EVENT_INVALIDAD PelraLorAdView AD position ID CAP too many, not allowed!"));
            Assert.Contains("AdViewEvent CAP EVENT_INVALIDAD \n", Output);
            Assert.Equal(2, Lines("AdViewEvent CAP"));
            Assert.True(Until(() => Lines("navigate http://appsrv1.service-a.example/ad/CAP?") == 2));
        }

        [Fact]
        public void Failover_tries_the_next_server_after_3_seconds_and_a_second_view_shares_the_login_url()
        {
            // The first host is made to fail, so registration must move on to the second host.
            UseServer(DownServer);
            Show("FAIL");
            Assert.True(Saw("http://appsrv1.service-a.example/cs2/TESTAPP?pos=FAIL&"));
            DateTime failed = DateTime.UtcNow;
            Assert.True(Saw("http://appsrv1.service-b.example/cs2/TESTAPP?pos=FAIL&"));
            // Two Saw calls bracket the switch, so the gap must wait out about three seconds. The
            // 2.5 to 6 second window allows for timer and dispatcher delays.
            Assert.InRange((DateTime.UtcNow - failed).TotalSeconds, 2.5, 6);
            Assert.True(Saw("navigate http://appsrv1.service-b.example/ad/FAIL?pos=FAIL&"));

            // A registration for SHARED would contain ?pos=SHARED&uid. Its absence, together with
            // the second host's ad URL, shows SHARED reused the login URL that FAIL obtained.
            Show("SHARED");
            Assert.True(Saw("navigate http://appsrv1.service-b.example/ad/FAIL?pos=SHARED&"));
            Assert.DoesNotContain("?pos=SHARED&uid", Output);
        }

        [Fact]
        public void Targeting_and_settings_reach_the_requests()
        {
            // These targeting values are static and are set before the page is shown, so that its
            // first ad request carries them.
            AdView.SetKeywords("sport");
            AdView.SetUserAge(30);
            AdView.SetUserGender(UserGenderType.Female);
            AdView.SetUserBirthday(new DateTime(1990, 5, 17));
            AdView.SetUserWork("dev");
            AdView.SetUserFavor("chess");
            AdView.SetCity("Oslo");
            AdView.SetPostalcode("0150");
            AdView.SetLatitude(59.5);
            AdView.SetLongitude(10.5);
            MainPage page = new MainPage(new[] { "TARGET" });
            AdView view = page.Views[0];
            view.AdSize = AdSizeType.AdSize320x48;
            view.AdInterval = 30;
            view.AdAnimation = AdAnimationType.AdAnimationFadeInOut;
            view.IsDebugMode = false;

            ShowAd(page);

            // db=0 follows from IsDebugMode being false on this view.
            Assert.Contains("&db=0&", Line("cs2/TESTAPP?pos=TARGET&"));
            string ad = Line("navigate http://appsrv1.service-a.example/ad/TARGET?");
            // Worked mapping: AdInterval 30 gives ri=30, AdSize320x48 gives ps=3,
            // AdAnimationFadeInOut gives ani=2 and Female gives gen=2. Only the presence of bd= is
            // checked, so the birthday's text format is left open.
            foreach (string parameter in new[] { "&ri=30&", "&ps=3&", "&ani=2&", "&kwd=sport", "&age=30", "&gen=2", "&bd=", "&wk=dev", "&fav=chess", "&ct=Oslo", "&pc=0150", "&lat=59.5", "&lon=10.5" })
            {
                Assert.Contains(parameter, ad);
            }
            Assert.Equal(new[] { 320.0, 48.0 }, new[] { view.Width, view.Height });
        }

        [Fact]
        public void Resize_sizes_the_view_and_its_browser_and_0_hides_it()
        {
            MainPage page = ShowAd("SIZE");
            AdView view = page.Views[0];
            Microsoft.Phone.Controls.WebBrowser browser = MainPage.Browser(view);

            // _a carries width, height and a flag. 320 by 50 sizes both the view and its browser
            // and keeps the browser opaque.
            Play("adview:_a:320:50:false");
            Assert.Equal(new[] { 320.0, 50.0, 320.0, 50.0, 1.0 }, new[] { view.Width, view.Height, browser.Width, browser.Height, browser.Opacity });
            // A 0 by 0 size is not applied as a size: it only turns the browser's opacity to 0.
            Play("adview:_a:0:0:false");
            Assert.Equal(0, browser.Opacity);
        }

        [Fact]
        public void Links_open_the_embedded_browser_or_the_system_browser()
        {
            MainPage page = ShowAd("LINK");

            // With the flag true, the percent-encoded link opens in the embedded browser. The page
            // is told c_("1"), and the system tray and the page's application bar are hidden for
            // the full screen.
            Play("adview:_b:'http%3A%2F%2Fexample.org%2F':true");
            Assert.EndsWith("AdViewFullscreenEvent LINK True", LastLine);
            Assert.Contains("script eval c_(\"1\")", Output);
            Assert.True(Saw("navigate http://example.org/"));
            Assert.False(SystemTray.IsVisible);
            Assert.False(page.ApplicationBar.IsVisible);

            // The three buttons map in order to history.go(-1), history.go(1) and history.go() on
            // the embedded page.
            Play("tap imgButtonBack", "tap imgButtonForward", "tap imgButtonRefresh");
            Assert.EndsWith("script eval history.go(-1)\nscript eval history.go(1)\nscript eval history.go()", Output.TrimEnd('\n'));

            // The back key closes the embedded browser. It tells the page c_("0"), brings both
            // bars back and leaves no popup open.
            Play("back");
            Assert.True(Saw("AdViewFullscreenEvent LINK False"));
            Assert.Contains("script eval c_(\"0\")", Output);
            Assert.True(SystemTray.IsVisible);
            Assert.True(page.ApplicationBar.IsVisible);
            Assert.Empty(OpenPopups);

            // With the flag false the link goes to the system browser task instead.
            Play("adview:_b:'http%3A%2F%2Fexample.org%2Fout':false");
            Assert.EndsWith("web browser task http://example.org/out", LastLine);
        }

        [Fact]
        public void Store_opens_the_marketplace_page()
        {
            ShowAd("STORE");
            Play("adview:_c:'app42'");
            Assert.EndsWith("marketplace detail task app42", LastLine);
        }

        [Fact]
        public void Flip_turns_half_way_calls_back_and_turns_back()
        {
            MainPage page = new MainPage(new[] { "FLIP" });
            page.Views[0].AdAnimation = AdAnimationType.AdAnimationFlipFromLeft;
            ShowAd(page);
            // The rotation is read from the projection of the view's first visual child, not from
            // the view itself.
            PlaneProjection projection = (PlaneProjection)((FrameworkElement)VisualTreeHelper.GetChild(page.Views[0], 0)).Projection;

            Play("adview:_d:flipped");
            Assert.True(Saw("script eval flipped(  )"));
            // Straight after the callback the turn stands half way at 270. Until then waits while
            // the dispatcher plays the turn back to 0.
            Assert.Equal(270, projection.RotationY);
            Assert.True(Until(() => projection.RotationY == 0));
        }

        [Fact]
        public void Popup_view_opens_resizes_links_and_closes_with_its_code()
        {
            ShowAd("POP");

            Play("adview:_j:status", PopupOpen + "10:1:any:popped");
            Assert.Contains("script eval status(\"0\")", Output);
            Assert.EndsWith("AdViewFullscreenEvent POP True", LastLine);
            Assert.True(Saw("navigate <p>popup</p>"));
            Play("adview:_j:status");
            Assert.EndsWith("script eval status(\"1\")", LastLine);
            // _i resizes the open popup's browser, not the banner: width 300 lands on
            // OpenPopups[0].
            Play("adview:_i:300:200:true");
            Assert.Equal(300, MainPage.Browser(OpenPopups[0]).Width);

            // A link from inside the popup opens the embedded browser over it. The back key closes
            // only that browser, so exactly one popup remains.
            Play("popup PelraLorDalneTroOpenBrowser:'http%3A%2F%2Fexample.org%2Fmore':true");
            Assert.True(Saw("navigate http://example.org/more"));
            Play("back");
            Assert.True(Until(() => OpenPopups.Count == 1));

            // The close code -1 is handed unchanged to the popup's callback as popped("-1").
            // Closing also ends full screen and clears the stored popup status.
            Play("popup PelraLor2PopupViewDidPresent", "popup PelraLorDalneTroClosePopupView:-1");
            Assert.True(Saw("script eval popped(\"-1\")"));
            Assert.Contains("AdViewFullscreenEvent POP False", Output);
            Assert.Empty(OpenPopups);
            Assert.False(LocalStorageHelper.GetPopupStatus());
        }

        [Fact]
        public void Video_prepares_plays_pauses_resumes_stops_fails_and_is_skipped()
        {
            ShowAd("VIDEO");
            Play(PopupOpen + "11:0:any:popped");
            Assert.True(Saw("navigate <p>popup</p>"));

            // Prepare media 1 from the URL into the 10,20,320,240 rectangle. The callback
            // video("1", "0") gives state 0 for prepared.
            Play("media:_p:1:'http%3A%2F%2Fexample.org%2Fv.mp4':10,20,320,240:video");
            Assert.True(Saw("script eval video(\"1\", \"0\")"));
            FrameworkElement media = (FrameworkElement)OpenPopups[0].FindName("theMedia");
            // Full screen takes the 480 x 800 screen; leaving it restores the 320 x 240 from the
            // prepare rectangle.
            Play("media:_u:1:true");
            Assert.Equal(new[] { 480.0, 800.0 }, new[] { media.Width, media.Height });
            Play("media:_u:1:false");
            Assert.Equal(new[] { 320.0, 240.0 }, new[] { media.Width, media.Height });
            // Each pair is a command and the state it reports, in the order of the test's name: _q
            // play gives 1, _r pause gives 2, _s resume gives 1 again and _t stop gives 3.
            foreach (string[] step in new[] { new[] { "_q", "1" }, new[] { "_r", "2" }, new[] { "_s", "1" }, new[] { "_t", "3" } })
            {
                Play("media:" + step[0] + ":video");
                Assert.EndsWith("script eval video(\"1\", \"" + step[1] + "\")", LastLine);
            }
            Play("adview:_h");
            Assert.True(Until(() => OpenPopups.Count == 0));

            Play(PopupOpen + "11:0:any:popped", "media:_p:2:'v.mp4':0,0,320,240:video");
            Assert.True(Saw("script eval video(\"2\", \"4\")"));
            Play("adview:_h");
            Assert.True(Until(() => OpenPopups.Count == 0));

            // Popup type 21 with a skip closes on its own, without _h.
            Play(PopupOpen + "21:0:any:popped", "skip");
            Assert.True(Until(() => OpenPopups.Count == 0));
        }

        [Fact]
        public void Device_id_answers_the_unique_id()
        {
            ShowAd("DEVICE");
            Play("device:_a:id");
            // The answer is the Base64 text of the stub's unique-ID bytes, read through the same
            // GetValue call.
            Assert.EndsWith("script eval id(\"" + Convert.ToBase64String((byte[])Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceUniqueId")) + "\")", LastLine);
        }

        [Fact]
        public void Storage_keeps_values_for_the_page()
        {
            ShowAd("STORAGE");
            // Thirteen commands give ten answers: _e, _a and _d answer nothing. Worked through:
            // v%3A1 reads back as v:1, index 1 gives k2, and keys gives k1,k2. After _d removes
            // k1, count is 1. The reserved names smfwv and smfw read the stored frame version 2
            // and frame. k3 round-trips quotes, a backslash and CR LF.
            Play("storage:_e", "storage:_a:2000", "storage:_b:'k1':'v%3A1':set", "storage:_b:'k2':'v2':set", "storage:_c:'k1':get",
                "storage:_f:1:key", "storage:_g:keys", "storage:_d:'k1'", "storage:_h:count", "storage:_c:smfwv:version", "storage:_c:smfw:frame",
                "storage:_b:'k3':'%22a%5Cb%0D%0Ac%22':set", "storage:_c:'k3':get");

            // Only script answers are kept, minus any line mentioning navigator, and the twelve
            // characters of "script eval " are cut off.
            string[] answers = Output.Split('\n').Where(line => line.StartsWith("script eval ") && !line.Contains("navigator")).Select(line => line.Substring(12)).ToArray();
            Assert.Equal(new[] { "set(\"1\")", "set(\"1\")", "get(\"v:1\")", "key(\"k2\")", "keys(\"k1,k2\")", "count(\"1\")", "version(\"2\")", "frame(\"FRAME\")", "set(\"1\")", "get(\"\\\"a\\\\b\\r\\nc\\\"\")" }, answers);
            // The _a:2000 command is stored as 2000000, that is, multiplied by 1000.
            Assert.Equal(2000000, LocalStorageHelper.GetLocalStorageMaxSize());
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                Assert.True(iso.FileExists(KeyValueItemDataContext.DatabaseFileName));
            }
        }

        [Fact]
        public void Notices_tell_the_page_visibility_orientation_and_unload()
        {
            ShowAd("NOTICE");
            Play("hide", "show", "landscape", "portrait", "remove");
            // Worked mapping: hiding and removal give a_("0") and showing gives a_("1"). Landscape
            // gives b_("2") and portrait gives b_("1"), the same numbers as
            // PageOrientation.Landscape and Portrait.
            Assert.EndsWith("script eval a_(\"0\")\nscript eval a_(\"1\")\nscript eval b_(\"2\")\nscript eval b_(\"1\")\nscript eval a_(\"0\")", Output.TrimEnd('\n'));
        }

        [Fact]
        public void App_name_is_derived_from_the_page_until_exit_stores_it()
        {
            ShowAd(new OtherPage("NAME1"));
            Assert.Contains("&apn=PelraLor.Tests.App&", Line("cs2/TESTAPP?pos=NAME1&"));

            // Exit runs first. Clearing the login URL makes NAME2 register again, so the register
            // request, and with it the apn parameter, is sent anew.
            TheApp.Terminate();
            Manager.SetLoginUrl(string.Empty);
            Show(new OtherPage("NAME2"));
            Assert.True(Saw("cs2/TESTAPP?pos=NAME2&"));
            // The same page type now reports Example.App instead of the name derived from its
            // namespace.
            Assert.Contains("&apn=Example.App&", Line("cs2/TESTAPP?pos=NAME2&"));
        }

        [Fact]
        public void Unload_frees_the_position()
        {
            // Two views on one position fill it, so a third AdView with that ID is refused.
            // Removing the page unloads both views and frees the position.
            ShowAd("UNLOAD", "UNLOAD");
            Assert.False(Manager.IsAdpositionAllowed(new AdView { AdPositionID = "UNLOAD" }));
            Play("remove");
            Assert.True(Manager.IsAdpositionAllowed(new AdView { AdPositionID = "UNLOAD" }));
        }

        [Fact]
        public void Log_commands_are_accepted_and_discarded()
        {
            ShowAd("LOG");
            string before = Output;
            // The four log levels leave Output exactly as it was before.
            Play("log:_a:'debug'", "log:_b:'info'", "log:_c:'warn'", "log:_d:'error'");
            Assert.Equal(before, Output);
        }
    }

    /// <summary>A page of another app, whose name is derived as PelraLor.Tests.App.</summary>
    public class OtherPage : MainPage
    {
        /// <summary>
        /// Only the namespace differs from MainPage; the constructor passes the positions through
        /// unchanged.
        /// </summary>
        public OtherPage(params string[] positions) : base(positions) { }
    }
}
