/*
 * Shows a popup ad page over the host app: the page's markup in a web browser placed at the rect
 * the banner page gives, opened and closed with the animation it asks for. The page is loaded only
 * after the open animation completes. The popup page talks through window.external.notify with
 * stringHelper's passwords as PASSWORD[:PARAM]: ClosePopupView closes the view with the page's
 * code, and every other password goes to the parent's Invoke. The page's videos play in a media
 * element on this page, and each change is reported to the parent with the video's index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    public partial class PopupView : PhoneApplicationPage
    {
        private const double TIME_SPEED = 0.7;

        private AdView theAdViewParent;
        private string theContent;
        private PopupAnimation thePopupAnimation;
        /// <summary>
        /// The code handed to the parent once the close animation completes.
        /// </summary>
        private string theCloseCode;
        /// <summary>
        /// Index of the last prepared video, the one that play, pause, resume and stop act on.
        /// </summary>
        private string theVideoIndex;

        /*
         * Constructor
         */

        /// <summary>
        /// rect is x,y,width,height of the browser; popupAnimation is a PopupAnimation number. The
        /// parent acts on popupPolicy itself.
        /// </summary>
        public PopupView(AdView parent, string content, string rect, string popupPolicy, string popupAnimation)
        {
            InitializeComponent();

            theAdViewParent = parent;
            theContent = content;
            thePopupAnimation = (PopupAnimation)Enum.Parse(typeof(PopupAnimation), popupAnimation, true);

            int[] place = ParseRect(rect);
            Place(theBrowser, place[0], place[1], place[2], place[3]);

            theBrowser.ScriptNotify += new EventHandler<NotifyEventArgs>(theBrowser_ScriptNotify);
            theMedia.MediaOpened += new RoutedEventHandler(theMedia_MediaOpened);
            theMedia.MediaFailed += new EventHandler<ExceptionRoutedEventArgs>(theMedia_MediaFailed);
            theMedia.MediaEnded += new RoutedEventHandler(theMedia_MediaEnded);

            Animate(true, new EventHandler(animationOpen_Completed));
        }

        /// <summary>
        /// Runs the popup animation forwards to open the page or backwards to close it. None
        /// completes at once; FadeInOut runs the opacity, the others the page's projection.
        /// </summary>
        private void Animate(bool open, EventHandler completed)
        {
            DependencyObject target = myAnimation;
            DependencyProperty property = PlaneProjection.LocalOffsetYProperty;
            double hidden = 0;
            double shown = 0;

            switch (thePopupAnimation)
            {
                case PopupAnimation.PopupAnimationTypeFadeInOut:
                    target = LayoutRoot;
                    property = UIElement.OpacityProperty;
                    shown = 1;
                    break;
                case PopupAnimation.PopupAnimationTypeZoomFromSmall:
                    property = PlaneProjection.GlobalOffsetZProperty;
                    hidden = -1000;
                    break;
                case PopupAnimation.PopupAnimationTypeFlipFromSmall:
                    property = PlaneProjection.RotationYProperty;
                    hidden = 90;
                    break;
                case PopupAnimation.PopupAnimationSlideFromTop:
                    hidden = -800;
                    break;
                case PopupAnimation.PopupAnimationSlideFromBottom:
                    hidden = 800;
                    break;
                default:
                    break;
            }

            Storyboard s = new Storyboard();
            DoubleAnimation animation = new DoubleAnimation()
            {
                From = open ? hidden : shown,
                To = open ? shown : hidden,
                Duration = TimeSpan.FromSeconds(thePopupAnimation == PopupAnimation.PopupAnimationTypeNone ? 0 : TIME_SPEED)
            };

            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, new PropertyPath(property));

            s.Children.Add(animation);
            s.Begin();
            s.Completed += completed;
        }

        private void animationOpen_Completed(object sender, EventArgs e)
        {
            theBrowser.NavigateToString(theContent);
        }

        /// <summary>
        /// Closing entry point for the parent, its back key and SkipCurrentFullscreenAd: closes
        /// with no error.
        /// </summary>
        public void FakeButtonExit_Click()
        {
            Close(PopupError.PopupErrorNo.ToString());
        }

        private void Close(string code)
        {
            theCloseCode = code;
            Animate(false, new EventHandler(animationClose_Completed));
        }

        /// <summary>
        /// Runs once the page is out of view; the parent then closes the popup and, for an error
        /// code, tells the banner page.
        /// </summary>
        void animationClose_Completed(object sender, EventArgs e)
        {
            VideoInfoManager.ClearVideoList();

            theAdViewParent.Invoke(stringHelper.Password_ClosePopupView, new string[] { theCloseCode });
        }

        void theBrowser_ScriptNotify(object sender, NotifyEventArgs e)
        {
            string strPassword = e.Value;
            string strParam = string.Empty;

            int nSplit = e.Value.IndexOf(":");
            if (nSplit != -1)
            {
                strPassword = e.Value.Substring(0, nSplit);
                strParam = e.Value.Substring(nSplit + 1);
            }

            if (strPassword.Equals(stringHelper.Password_ClosePopupView))
            {
                Close(strParam.Equals(string.Empty) ? PopupError.PopupErrorNo.ToString() : strParam);
            }
            else
            {
                theAdViewParent.Invoke(strPassword, new string[] { strParam });
            }
        }

        /// <summary>
        /// As the banner's size change: 0 hides the browser.
        /// </summary>
        public void SizeChange(int width, int height, bool expandable)
        {
            if (width == 0 || height == 0)
            {
                theBrowser.Opacity = 0;
            }
            else
            {
                theBrowser.Opacity = 1;
                theBrowser.Width = width;
                theBrowser.Height = height;
            }
        }

        public void OnMyOrientationChanged(OrientationChangedEventArgs e)
        {
            switch (e.Orientation)
            {
                case PageOrientation.Landscape:
                case PageOrientation.LandscapeLeft:
                case PageOrientation.LandscapeRight:
                    CallJavascript("b_", "2");
                    break;

                case PageOrientation.Portrait:
                case PageOrientation.PortraitUp:
                case PageOrientation.PortraitDown:
                    CallJavascript("b_", "1");
                    break;

                default:
                    break;
            }
        }

        private void CallJavascript(string strFuncName, string strParam)
        {
            try
            {
                theBrowser.InvokeScript("eval", strFuncName + "(\"" + strParam + "\")");
            }
            catch (Exception)
            {
                MyDebug.WriteLine("popup js callback fail with func: " + strFuncName);
            }
        }

        /// <summary>
        /// strParam is INDEX:'URL':X,Y,W,H:CALLBACK. The media element opens the url at that rect;
        /// MediaOpened or MediaFailed then reports to the parent.
        /// </summary>
        public void HandleVideoPrepare(string strParam)
        {
            List<string> listParams = ParameterParser.Parser(strParam);
            int[] place = ParseRect(listParams.ElementAt(2));

            theVideoIndex = listParams.ElementAt(0);
            VideoInfoManager.AddVideo(Convert.ToUInt32(theVideoIndex), listParams.ElementAt(1), place[0], place[1], place[2], place[3], listParams.ElementAt(3), 0);
            PlaceVideo();

            theMedia.Source = new Uri(listParams.ElementAt(1), UriKind.RelativeOrAbsolute);
        }

        public void HandleVideoPlay(string strParam)
        {
            theMedia.Play();
            theAdViewParent.Invoke(stringHelper.Password_VideoPlay, new string[] { theVideoIndex });
        }

        public void HandleVideoPause(string strParam)
        {
            theMedia.Pause();
            theAdViewParent.Invoke(stringHelper.Password_VideoPause, new string[] { theVideoIndex });
        }

        public void HandleVideoResume(string strParam)
        {
            theMedia.Play();
            theAdViewParent.Invoke(stringHelper.Password_VideoResume, new string[] { theVideoIndex });
        }

        public void HandleVideoStop(string strParam)
        {
            theMedia.Stop();
            theAdViewParent.Invoke(stringHelper.Password_VideoStop, new string[] { theVideoIndex });
        }

        /// <summary>
        /// strParam is INDEX:true|false; a fullscreen video fills the page, otherwise it goes back
        /// to its rect.
        /// </summary>
        public void HandleSetVideoFullScreen(string strParam)
        {
            List<string> listParams = ParameterParser.Parser(strParam);
            VideoInfoManager.SetVideoFullscreen(Convert.ToUInt32(listParams.ElementAt(0)), Convert.ToBoolean(listParams.ElementAt(1)));
            PlaceVideo();
        }

        private void PlaceVideo()
        {
            VideoInformation video = VideoInfoManager.GetTheVideo(Convert.ToUInt32(theVideoIndex));
            if (video.videoNeedFullscreen)
            {
                Size page = Application.Current.RootVisual.RenderSize;
                Place(theMedia, 0, 0, page.Width, page.Height);
            }
            else
            {
                Place(theMedia, video.videoX, video.videoY, video.videoWidthSet, video.videoHeightSet);
            }
        }

        void theMedia_MediaOpened(object sender, RoutedEventArgs e)
        {
            theAdViewParent.Invoke(stringHelper.Password_VideoPrepared, new string[] { theVideoIndex });
        }

        void theMedia_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            theAdViewParent.Invoke(stringHelper.Password_VideoError, new string[] { theVideoIndex });
        }

        void theMedia_MediaEnded(object sender, RoutedEventArgs e)
        {
            theAdViewParent.Invoke(stringHelper.Password_VideoStop, new string[] { theVideoIndex });
        }

        private static int[] ParseRect(string rect)
        {
            return rect.Split(',').Select(item => Convert.ToInt32(item)).ToArray();
        }

        private static void Place(FrameworkElement element, double x, double y, double width, double height)
        {
            Canvas.SetLeft(element, x);
            Canvas.SetTop(element, y);
            element.Width = width;
            element.Height = height;
        }
    }
}
