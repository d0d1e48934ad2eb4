// What the Windows Phone XAML build generates for PopupView.xaml: the named fields and
// InitializeComponent.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    public partial class PopupView
    {
        internal Canvas LayoutRoot;
        internal PlaneProjection myAnimation;
        internal Microsoft.Phone.Controls.WebBrowser theBrowser;
        internal MediaElement theMedia;
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("/PelraLor.Ads.WindowsPhone7;component/PopupView.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((Canvas)(this.FindName("LayoutRoot")));
            this.myAnimation = ((PlaneProjection)(this.FindName("myAnimation")));
            this.theBrowser = ((Microsoft.Phone.Controls.WebBrowser)(this.FindName("theBrowser")));
            this.theMedia = ((MediaElement)(this.FindName("theMedia")));
        }
    }
}
