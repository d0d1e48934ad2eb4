/*
 * Shows an ad link as a web page inside the host app, on a page that slides up from the bottom and
 * slides back down before handing control back. The constructor stores the url and parent view,
 * and initialize hooks the browser events, saves and hides the current page's application bar, and
 * starts the open animation. Navigation to the url waits until that animation completes. Exit runs
 * the reverse slide, restores the tray and bar, and then calls the parent's Invoke with the close
 * key. While a page loads, a splash grid covers the browser, and the loaded page's title fills the
 * header.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    public partial class EmbeddedBrowser : PhoneApplicationPage
    {
        /// <summary>
        /// Application bar visibility saved at open and written back on close; it stays true when
        /// the current page has no bar.
        /// </summary>
        private bool _IsApplicationBarVisible = true;
        /// <summary>
        /// System tray visibility saved at open and written back as soon as the exit slide begins.
        /// </summary>
        private bool _IsSystemTrayVisible = true;

        private string theUrl;
        private AdView theAdViewParent;
        /*
         * Constructor
         */

        public EmbeddedBrowser(string url, AdView parent)
        {
            // Must run before initialize, which uses theBrowser, myAnimation and Splash created
            // here.
            InitializeComponent();

            theUrl = url;
            theAdViewParent = parent;
            initialize();
        }

        private void initialize()
        {

            theBrowser.Navigating += new EventHandler<NavigatingEventArgs>(theBrowser_Navigating);
            theBrowser.LoadCompleted += new LoadCompletedEventHandler(theBrowser_LoadCompleted);

            // Read before animationOpen_Completed hides the tray, so the saved value is the host's
            // own setting.
            _IsSystemTrayVisible = SystemTray.IsVisible;

            // The bar hidden here belongs to the page the root frame is showing when the browser
            // is constructed.
            PhoneApplicationFrame rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
            PhoneApplicationPage phonePage = rootFrame.Content as PhoneApplicationPage;

            ApplicationBar bar = phonePage.ApplicationBar as ApplicationBar;

            if (bar != null)
            {
                _IsApplicationBarVisible = bar.IsVisible;
                bar.IsVisible = false;
            }


            // LocalOffsetY runs from 800 to 0 over 0.7 seconds, so the grid starts 800 pixels
            // below its place and rises into view.
            const double TIME_SPEED = 0.7;
            Storyboard s = new Storyboard();
            DoubleAnimation animation = new DoubleAnimation()
            {
                From = 800,
                To = 0,
                Duration = TimeSpan.FromSeconds(TIME_SPEED)
            };

            Storyboard.SetTarget(animation, myAnimation);
            Storyboard.SetTargetProperty(animation, new PropertyPath(PlaneProjection.LocalOffsetYProperty));

            s.Children.Clear();
            s.Children.Add(animation);

            s.Begin();

            // Attaching Completed just after Begin still catches the event, because the storyboard
            // finishes later on the UI thread.
            s.Completed += new EventHandler(animationOpen_Completed);

        }

        /// <summary>
        /// The url is loaded only after the slide-in ends, and the tray is hidden at this point so
        /// the page fills the screen.
        /// </summary>
        private void animationOpen_Completed(object sender, EventArgs e)
        {
            SystemTray.IsVisible = false;

            theBrowser.Navigate(new Uri(theUrl));
        }


        /// <summary>
        /// Closing entry point, also used by the exit button; it mirrors the open slide, moving
        /// from 0 to 800 over 0.7 seconds.
        /// </summary>
        public void FakeButtonExit_Click()
        {

            SystemTray.IsVisible = _IsSystemTrayVisible;

            const double TIME_SPEED = 0.7;
            Storyboard s = new Storyboard();
            DoubleAnimation animation = new DoubleAnimation()
            {
                From = 0,
                To = 800,
                Duration = TimeSpan.FromSeconds(TIME_SPEED)
            };

            Storyboard.SetTarget(animation, myAnimation);
            Storyboard.SetTargetProperty(animation, new PropertyPath(PlaneProjection.LocalOffsetYProperty));


            s.Children.Clear();
            s.Children.Add(animation);

            s.Begin();

            s.Completed += new EventHandler(animationClose_Completed);

        }

        /// <summary>
        /// Runs once the page is out of view. The parent's Invoke is called only after the bar is
        /// restored, so the host never shows without its bar. A null parent skips that call.
        /// </summary>
        void animationClose_Completed(object sender, EventArgs e)
        {
            PhoneApplicationFrame rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
            PhoneApplicationPage phonePage = rootFrame.Content as PhoneApplicationPage;

            ApplicationBar bar = phonePage.ApplicationBar as ApplicationBar;

            if (bar != null)
            {
                bar.IsVisible = _IsApplicationBarVisible;
            }

            //close animation completed, tell AdView to close the embedded browser
            if (theAdViewParent != null)
            {
                theAdViewParent.Invoke(stringHelper.Password_CloseEmbeddedBrowser, null);
            }
        }

        /// <summary>
        /// An eval failure, or a null result whose ToString throws, leaves the old title in place
        /// and only writes a debug line. The splash is hidden in either case.
        /// </summary>
        void theBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            try
            {
                object o = theBrowser.InvokeScript("eval", new string[] { "document.title" });
                theTitle.Text = o.ToString();
            }
            catch (Exception)
            {
                MyDebug.WriteLine("browser get document title fail");
            }
            Splash.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fires for every navigation, including those started by the back, forward and refresh
        /// buttons, so each load shows the splash until LoadCompleted.
        /// </summary>
        void theBrowser_Navigating(object sender, NavigatingEventArgs e)
        {
            Splash.Visibility = Visibility.Visible;
        }


        /// <summary>
        /// Passes a fixed User-Agent as the extra-headers argument, in the Name:value form that
        /// argument takes.
        /// </summary>
        private void fakeLoadUrl(string url)
        {
            const string userAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows Phone OS 7.5; Trident/5.0; IEMobile/9.0; HTC; 7 Mozart T8698)";

            string headers = string.Format("User-Agent:{0}", userAgent);

            theBrowser.Navigate(new Uri(url), null, headers);
        }



        private void buttonExit_Click(object sender, RoutedEventArgs e)
        {
            FakeButtonExit_Click();
        }

        /// <summary>
        /// Errors from the script call are swallowed, so a press that cannot act does nothing.
        /// </summary>
        private void buttonBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                theBrowser.InvokeScript("eval", "history.go(-1)");
            }
            catch (Exception)
            {
            }

        }

        private void buttonForward_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                theBrowser.InvokeScript("eval", "history.go(1)");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// history.go with no argument reloads the current page.
        /// </summary>
        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                theBrowser.InvokeScript("eval", "history.go()");
            }
            catch (Exception)
            {
            }
        }

    }
}
